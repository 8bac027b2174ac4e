/*
 * Holds the long roleplay paragraphs for each race in two dictionaries keyed by RaceDef.Id, with a
 * helper that looks one up for a given race. The keys repeat the eight Ids in Races.All. So adding
 * or renaming a race there needs a matching entry in both dictionaries, or Of returns an empty
 * string for that race.
 */
using System.Collections.Generic;

namespace OriginalRaces
{
    // longer roleplay texts per race
    internal static class RaceTexts
    {
        /// <summary>
        /// A null race and an Id with no entry both give an empty string rather than null, so
        /// callers can show the result directly. For example, Of(Playstyle, Races.Get("dwegir"))
        /// returns the "Mine, haul and forge" text, and Of(Playstyle, null) returns "". Every shown
        /// race has a non-null Id, which TryGetValue needs, because Dictionary throws on a null
        /// key.
        /// </summary>
        internal static string Of(Dictionary<string, string> d, RaceDef r)
        {
            string s;
            return r != null && d.TryGetValue(r.Id, out s) ? s : "";
        }

        /// <summary>
        /// Keys use the Dictionary's default case-sensitive comparer, so they must match RaceDef.Id
        /// exactly. The initializer calls Add for each pair, so a repeated key would throw when the
        /// class is first initialized.
        /// </summary>
        internal static readonly Dictionary<string, string> Playstyle =
            new Dictionary<string, string> {
        {
            "frostborn",
            "Fight at range and on the move. Open with the bow from high ground, take the jumps " +
            "and falls other races cannot, and keep Glacier Skin for the moment something reaches " +
            "you. Strongest at night and in the Mountains; weak once cornered in melee or caught " +
            "near fire."
        }, {
            "ashkin",
            "Stand in front and hit hard. Clubs stagger, your armor holds, and Cinder Burst staggers " +
            "the crowd that closes in and sets it burning, harder the better you are with clubs. " +
            "Watch your stamina: you win long brawls, not chases. Bring someone with a bow."
        }, {
            "mirewalkers",
            "Strike first and unseen. Sneak in, open with a knife backstab, and vanish again with " +
            "Bogveil. Troll armor carries you early, sneak sets later; late game Bogveil lets you " +
            "loot the crypts and dungeons others cannot. Avoid long stand-up fights."
        }, {
            "wildwood",
            "Provide and hold the line. Hunt for meat, hides and trophies, live off raw food on " +
            "long trips, and fight with spear and shield. Beastcall turns the forest on your " +
            "enemies. You heal fast, but you carry no resistances."
        }, {
            "runeblood",
            "Cast from behind and show the way. Elemental and Blood Magic do the work, eitr food " +
            "is your lifeline, and Rune-sight maps the land for the whole team. Keep your distance: " +
            "you are fragile up close."
        }, {
            "hearthfolk",
            "Build, feed and keep everyone alive. Farm and cook the best food, trade for coins, " +
            "and sing Hearthsong when a fight turns. Fight with a sword when you must; your real " +
            "weapon is the base."
        }, {
            "dwegir",
            "Mine, haul and forge. You break ore faster, carry more and craft gear that lasts; Deep " +
            "Delve turns a cave into a harvest. In a fight, swing the pickaxe and let the heavy " +
            "hitters lead."
        }, {
            "berserkir",
            "Charge in and never stop swinging. Every hit builds adrenaline; at the top it breaks " +
            "into Rage, and nothing can kill you until it ends. Your blows cost your own blood, so " +
            "bring a healer or good food. No trinkets, no hesitation."
        }
        };

        /// <summary>
        /// This holds the same eight keys as Playstyle, but the two dictionaries are independent. A
        /// race missing from one still gets its text from the other, and an empty string from Of
        /// for the one it is missing from.
        /// </summary>
        internal static readonly Dictionary<string, string> Bloodline =
            new Dictionary<string, string> {
        {
            "frostborn",
            "They fell from the world-tree onto the high ice and did not die. The first winter took " +
            "their weak and kept the rest. Frostborn still hunt the way the frost does: in silence, " +
            "and long after dark."
        }, {
            "ashkin",
            "Their fathers tended the fire-pits of the burning south until the ash went into the " +
            "blood. Ashkin do not fear fire; they owe it a debt. Each carries a coal from the old " +
            "forge, and each means to feed it."
        }, {
            "mirewalkers",
            "Born where the old dead lie half-drowned, they learned that silence is the only shield " +
            "that never breaks. They take what the dead no longer need. The draugr know their smell, " +
            "and keep away from it."
        }, {
            "wildwood",
            "Raised under the oldest pines, they mend like the forest after fire: slowly, and always. " +
            "They speak to beasts in a tongue older than names. What they kill they eat, and what " +
            "they eat makes them stronger."
        }, {
            "runeblood",
            "They drank the black sap that seeps from the bones of fallen giants and woke with runes " +
            "burning under the skin. Half of those who drink it never wake. The rest see too much, " +
            "and the mist parts for them like a door."
        }, {
            "hearthfolk",
            "The first to break Valheim's soil, and the first to haggle with the wanderer. Their old " +
            "graves are full of warriors who died hungry, and they swore never to bury another. They " +
            "keep the fire lit for the ones who come home."
        }, {
            "dwegir",
            "They dug their halls where the roots of the world meet stone, and they listen to the " +
            "rock before they strike it. A Dwegir who stops digging is buried by their own kin. The " +
            "deep remembers every one of them."
        }, {
            "berserkir",
            "They go to war with two axes and nothing else. Their elders bled them young, so the " +
            "sight of blood would never make them flinch. When the storm in the blood rises they " +
            "stop being people, and the field goes quiet after."
        }
        };
    }
}
