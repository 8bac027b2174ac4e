/*
 * Defines a fixed lookup table that maps eight lowercase race keys to WeaponShape records, each
 * holding two centre values and three ShapeTree records of Vector2 points and integer index
 * arrays. The static initializer of WeaponShapes.ByRace builds the whole table, and nothing later
 * fills or checks it. Inside each ShapeTree, From, KeyFrom, CapFrom and CapKeys hold positions
 * into that tree's own Paths and Keys arrays, so points and indices must be edited together. CapAt
 * is the only logic: it picks a point from Caps, or falls back to Cap.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RentaZa
{
    /// <summary>
    /// Holds only data: one emblem shape per race for the talent screen. The whole table is built
    /// once, by the static initializer, before the class is first used. Being internal, it is
    /// visible only inside this assembly. Nothing here checks the data, so the length, order and
    /// index rules described on ByRace hold only as long as each edit keeps them.
    /// </summary>
    internal static class WeaponShapes
    {
        /// <summary>
        /// Entries are set through the dictionary indexer, so a repeated race key would silently
        /// replace the earlier entry instead of throwing as Add would. The default string comparer
        /// is ordinal and case-sensitive, so "Dwegir" does not find "dwegir", and reading an absent
        /// key with the indexer throws KeyNotFoundException, while TryGetValue returns false.
        /// readonly fixes only the reference: entries and every array inside a shape stay mutable,
        /// and any change is seen by all readers. Each of the eight entries supplies exactly three
        /// trees.
        /// </summary>
        internal static readonly Dictionary<string, WeaponShape> ByRace = new Dictionary<string, WeaponShape>
        {
            ["berserkir"] = new WeaponShape { CenterX = 0.5068f, CenterY = 0.5075f, Trees = new[] {
                new ShapeTree { Paths = new[] { new[] { new Vector2(-90f, -87f), new Vector2(-298f, -288f) }, new[] { new Vector2(-389f, -329f), new Vector2(-478f, -347f) }, new[] { new Vector2(-412f, -216f), new Vector2(-502f, -169f) }, new[] { new Vector2(-555f, -97f), new Vector2(-579f, -32f) } },
                    Keys = new[] { new Vector2(-513f, -423f) }, Cap = new Vector2(-644f, -261f), Deco = new Vector2[][] { },
                    Groups = new[] { 5, 2, 2, 2 }, From = new[] { -1, 0, 0, 2 }, KeyFrom = new[] { 1 } },
                new ShapeTree { Paths = new[] { new[] { new Vector2(107f, -87f), new Vector2(315f, -288f) }, new[] { new Vector2(405f, -329f), new Vector2(494f, -347f) }, new[] { new Vector2(429f, -216f), new Vector2(518f, -169f) }, new[] { new Vector2(572f, -97f), new Vector2(595f, -32f) } },
                    Keys = new[] { new Vector2(530f, -423f) }, Cap = new Vector2(661f, -261f), Deco = new Vector2[][] { },
                    Groups = new[] { 4, 2, 2, 1 }, From = new[] { -1, 0, 0, 2 }, KeyFrom = new[] { 1 } },
                new ShapeTree { Paths = new[] { new[] { new Vector2(-100f, 75f), new Vector2(-315f, 235f) }, new[] { new Vector2(96f, 80f), new Vector2(229f, 188f) }, new[] { new Vector2(84f, 217f) }, new[] { new Vector2(-86f, 217f) }, new[] { new Vector2(1f, 162f), new Vector2(1f, 273f) } },
                    Keys = new[] { new Vector2(-466f, 340f), new Vector2(437f, 354f) }, Cap = new Vector2(1f, 384f), Deco = new Vector2[][] { },
                    Groups = new[] { 3, 2, 1, 1, 2 }, From = new[] { -1, -1, 1, 0, 2 }, KeyFrom = new[] { 0, 1 } },
            } },
            ["dwegir"] = new WeaponShape { CenterX = 0.4957f, CenterY = 0.589f, Trees = new[] {
                new ShapeTree { Paths = new[] { new[] { new Vector2(-107f, -145f) }, new[] { new Vector2(57f, 114f) }, new[] { new Vector2(-233f, -284f) }, new[] { new Vector2(-289f, -247f) }, new[] { new Vector2(-518f, -264f) }, new[] { new Vector2(-408f, -354f) }, new[] { new Vector2(-184f, -488f) }, new[] { new Vector2(114f, 181f) }, new[] { new Vector2(215f, 302f) }, new[] { new Vector2(164f, 143f) }, new[] { new Vector2(277f, 253f) } },
                    Keys = new[] { new Vector2(-587f, -160f), new Vector2(-24f, -503f), new Vector2(288f, 398f), new Vector2(358f, 333f) },
                    Cap = new Vector2(-406f, -452f), Deco = new Vector2[][] { },
                    Groups = new[] { 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1 }, From = new[] { -1, -1, 0, 0, 3, 3, 2, 1, 7, 1, 9 }, KeyFrom = new[] { 4, 6, 8, 10 }, CapKeys = new[] { new[] { 0, 1 } } },
                new ShapeTree { Paths = new[] { new[] { new Vector2(114f, -153f) }, new[] { new Vector2(185f, -235f) }, new[] { new Vector2(253f, -311f) }, new[] { new Vector2(327f, -358f) },
                                                 new[] { new Vector2(155f, -112f) }, new[] { new Vector2(239f, -193f) }, new[] { new Vector2(313f, -270f) }, new[] { new Vector2(433f, -198f) },
                                                 new[] { new Vector2(453f, -271f) }, new[] { new Vector2(534f, -354f) }, new[] { new Vector2(196f, -478f) }, new[] { new Vector2(322f, -487f) },
                                                 new[] { new Vector2(417f, -450f) }, new[] { new Vector2(-102f, 74f) }, new[] { new Vector2(-171f, 146f) } },
                    Keys = new[] { new Vector2(144f, -412f), new Vector2(478f, -392f), new Vector2(-263f, 283f) }, Cap = new Vector2(250f, -534f),
                    Deco = new[] { new[] { new Vector2(250f, -534f), new Vector2(534f, -354f), new Vector2(417f, -203f), new Vector2(144f, -414f), new Vector2(250f, -534f) } },
                    Groups = new[] { 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1 }, From = new[] { -1, 0, 1, 2, -1, 4, 5, 6, 7, 8, 2, 3, 11, -1, 13 }, KeyFrom = new[] { 2, 12, 14 },
                    CapFrom = 10 },
                new ShapeTree { Paths = new[] { new[] { new Vector2(584f, 70f) }, new[] { new Vector2(839f, 70f) }, new[] { new Vector2(471f, 100f) }, new[] { new Vector2(919f, 94f) }, new[] { new Vector2(708f, 64f) }, new[] { new Vector2(726f, -69f) }, new[] { new Vector2(786f, 174f) }, new[] { new Vector2(637f, 174f) } },
                    Keys = new[] { new Vector2(554f, 292f), new Vector2(869f, 292f), new Vector2(711f, 174f) }, Cap = new Vector2(711f, 278f),
                    Deco = new[] { new[] { new Vector2(471f, 100f), new Vector2(584f, 70f), new Vector2(893f, 70f), new Vector2(922f, 94f), new Vector2(833f, 121f), new Vector2(786f, 174f),
                                           new Vector2(851f, 254f), new Vector2(869f, 292f), new Vector2(554f, 292f), new Vector2(572f, 254f),
                                           new Vector2(637f, 174f), new Vector2(584f, 126f), new Vector2(471f, 100f) } },
                    Groups = new[] { 1, 1, 1, 1, 1, 1, 1, 1 }, From = new[] { -1, -1, 0, 1, 1, 4, 1, 0 }, KeyFrom = new[] { 7, 6, 4 },
                    Detached = true } } },
            ["runeblood"] = new WeaponShape { CenterX = 0.5f, CenterY = 0.4173f, Trees = new[] {
                new ShapeTree { Paths = new[] { new[] { new Vector2(-108f, 21f) }, new[] { new Vector2(-174f, -25f) }, new[] { new Vector2(-220f, -96f) }, new[] { new Vector2(-238f, -170f) }, new[] { new Vector2(-210f, -252f) }, new[] { new Vector2(-316f, -283f) }, new[] { new Vector2(-355f, -209f) }, new[] { new Vector2(-383f, -130f) } },
                    Keys = new[] { new Vector2(-139f, -303f) }, Cap = new Vector2(-49f, -322f), Deco = new Vector2[][] { },
                    Groups = new[] { 1, 1, 1, 1, 1, 1, 1, 1 }, From = new[] { -1, 0, 1, 2, 3, 2, 5, 6 }, KeyFrom = new[] { 4 } },
                new ShapeTree { Paths = new[] { new[] { new Vector2(108f, 21f) }, new[] { new Vector2(175f, -31f) }, new[] { new Vector2(219f, -97f) }, new[] { new Vector2(232f, -171f) }, new[] { new Vector2(207f, -248f) }, new[] { new Vector2(320f, -283f) }, new[] { new Vector2(355f, -209f) }, new[] { new Vector2(383f, -130f) } },
                    Keys = new[] { new Vector2(137f, -307f) }, Cap = new Vector2(51f, -322f), Deco = new Vector2[][] { },
                    Groups = new[] { 1, 1, 1, 1, 1, 1, 1, 1 }, From = new[] { -1, 0, 1, 2, 3, 4, 5, 6 }, KeyFrom = new[] { 4 } },
                new ShapeTree { Paths = new[] { new[] { new Vector2(1f, 118f) }, new[] { new Vector2(1f, 189f) }, new[] { new Vector2(-4f, 257f) }, new[] { new Vector2(1f, 333f) }, new[] { new Vector2(-4f, 399f) } },
                    Keys = new[] { new Vector2(-5f, 469f) }, Cap = new Vector2(1f, 534f), Deco = new Vector2[][] { },
                    Groups = new[] { 1, 1, 1, 1, 1 }, From = new[] { -1, 0, 1, 2, 3 } },
            } },
            ["frostborn"] = new WeaponShape { CenterX = 0.5396f, CenterY = 0.436f, Trees = new[] {
                new ShapeTree { Paths = new[] { new[] { new Vector2(126f, 1f) }, new[] { new Vector2(208f, 1f) }, new[] { new Vector2(284f, 1f) }, new[] { new Vector2(359f, 1f) } },
                    Keys = new[] { new Vector2(384f, -89f), new Vector2(384f, 84f) }, Cap = new Vector2(540f, 0f), Deco = new Vector2[][] { },
                    Groups = new[] { 1, 1, 1, 1 }, From = new[] { -1, 0, 1, 2 }, KeyFrom = new[] { 3 } },
                new ShapeTree { Paths = new[] { new[] { new Vector2(36f, -144f) }, new[] { new Vector2(113f, -208f) }, new[] { new Vector2(84f, -253f) }, new[] { new Vector2(24f, -296f) }, new[] { new Vector2(-26f, -329f) }, new[] { new Vector2(-168f, 1f) }, new[] { new Vector2(-246f, 1f) }, new[] { new Vector2(-326f, 1f) } },
                    Keys = new[] { new Vector2(-78f, -364f) }, Cap = new Vector2(-141f, -403f), Deco = new Vector2[][] { },
                    Groups = new[] { 1, 1, 1, 1, 1, 1, 1, 1 }, From = new[] { -1, 0, 1, 2, 3, -1, 5, 6 }, KeyFrom = new[] { 4 } },
                new ShapeTree { Paths = new[] { new[] { new Vector2(36f, 130f) }, new[] { new Vector2(112f, 196f) }, new[] { new Vector2(82f, 238f) }, new[] { new Vector2(34f, 259f) }, new[] { new Vector2(0f, 304f) } },
                    Keys = new[] { new Vector2(-48f, 319f) }, Cap = new Vector2(-145f, 399f), Deco = new Vector2[][] { },
                    Groups = new[] { 1, 1, 1, 1, 1 }, From = new[] { -1, 0, 1, 2, 3 } },
            } },
            ["hearthfolk"] = new WeaponShape { CenterX = 0.5012f, CenterY = 0.4085f, Trees = new[] {
                new ShapeTree { Paths = new[] { new[] { new Vector2(137f, -75f) }, new[] { new Vector2(237f, -143f) }, new[] { new Vector2(290f, -178f) }, new[] { new Vector2(338f, -215f) },
                                                 new[] { new Vector2(379f, -248f) }, new[] { new Vector2(377f, -162f) }, new[] { new Vector2(370f, -84f) } },
                    Keys = new[] { new Vector2(261f, -248f) }, Cap = new Vector2(106f, -248f), Deco = new Vector2[][] { },
                    Groups = new[] { 1, 1, 1, 1, 1, 1, 1 }, From = new[] { -1, 0, 1, 2, 3, 4, 5 }, KeyFrom = new[] { 4 } },
                new ShapeTree { Paths = new[] { new[] { new Vector2(-137f, -76f) }, new[] { new Vector2(-209f, -118f) }, new[] { new Vector2(-270f, -157f) },
                                                 new[] { new Vector2(-384f, -248f) }, new[] { new Vector2(-382f, -172f) }, new[] { new Vector2(-374f, -83f) },
                                                 new[] { new Vector2(-360f, -6f) } },
                    Keys = new[] { new Vector2(-238f, -248f) }, Cap = new Vector2(-105f, -248f), Deco = new Vector2[][] { },
                    Groups = new[] { 1, 1, 1, 1, 1, 1, 1 }, From = new[] { -1, 0, 1, 2, 3, 4, 5 }, KeyFrom = new[] { 3 } },
                new ShapeTree { Paths = new[] { new[] { new Vector2(0f, 178f) }, new[] { new Vector2(0f, 307f) }, new[] { new Vector2(0f, 454f) }, new[] { new Vector2(-116f, 358f) },
                                                 new[] { new Vector2(109f, 354f) }, new[] { new Vector2(201f, 272f) }, new[] { new Vector2(283f, 156f) } },
                    Keys = new[] { new Vector2(-209f, 272f), new Vector2(323f, 75f) }, Cap = new Vector2(-283f, 170f), Deco = new Vector2[][] { },
                    Groups = new[] { 1, 1, 1, 1, 1, 1, 1 }, From = new[] { -1, 0, 1, 2, 2, 4, 5 }, KeyFrom = new[] { 3, 6 },
                    CapFrom = 3 },
            } },
            ["wildwood"] = new WeaponShape { CenterX = 0.4325f, CenterY = 0.4778f, Trees = new[] {
                new ShapeTree { Paths = new[] { new[] { new Vector2(-107f, 38f) }, new[] { new Vector2(126f, -50f) }, new[] { new Vector2(-164f, 58f) }, new[] { new Vector2(-264f, 96f) },
                                                 new[] { new Vector2(-213f, 4f) }, new[] { new Vector2(-225f, -65f) }, new[] { new Vector2(-314f, 114f) }, new[] { new Vector2(-395f, 145f) },
                                                 new[] { new Vector2(-657f, 220f) }, new[] { new Vector2(-666f, 152f) }, new[] { new Vector2(-721f, 233f) }, new[] { new Vector2(-661f, 313f) },
                                                 new[] { new Vector2(-595f, 360f) }, new[] { new Vector2(-759f, 434f) }, new[] { new Vector2(185f, -70f) },
                                                 new[] { new Vector2(246f, -93f) }, new[] { new Vector2(305f, -115f) }, new[] { new Vector2(374f, -140f) }, new[] { new Vector2(490f, -185f) },
                                                 new[] { new Vector2(618f, -258f) }, new[] { new Vector2(700f, -315f) }, new[] { new Vector2(744f, -361f) }, new[] { new Vector2(758f, -288f) },
                                                 new[] { new Vector2(662f, -231f) }, new[] { new Vector2(781f, -225f) }, new[] { new Vector2(885f, -253f) } },
                    Keys = new[] { new Vector2(-234f, -134f), new Vector2(-769f, 267f), new Vector2(-600f, 446f), new Vector2(837f, -391f), new Vector2(865f, -329f), new Vector2(960f, -311f) },
                    Cap = new Vector2(1023f, -384f),
                    Deco = new[] { new[] { new Vector2(1023f, -384f), new Vector2(1060f, -418f) } },
                    Groups = new[] { 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1 },
                    From = new[] { -1, -1, 0, 2, 3, 4, 3, 6, 7, 8, 8, 8, 11, 11, 1, 14, 15, 16, 17, 18, 19, 20, 19, 19, 23, 24 },
                    KeyFrom = new[] { 5, 10, 12, 21, 22, 25 }, Caps = new[] { new Vector2(1023f, -384f) }, CapKeys = new[] { new[] { 3, 4, 5 } } },
                new ShapeTree { Paths = new[] { new[] { new Vector2(-315f, -204f) }, new[] { new Vector2(-372f, -370f) }, new[] { new Vector2(-320f, -390f) }, new[] { new Vector2(-372f, -224f) },
                                                 new[] { new Vector2(-403f, -268f) }, new[] { new Vector2(-258f, -224f) }, new[] { new Vector2(-227f, -268f) } },
                    Keys = new[] { new Vector2(-404f, -323f), new Vector2(-266f, -376f), new Vector2(-226f, -324f) }, Cap = new Vector2(-315f, -297f),
                    Deco = new[] { new[] { new Vector2(-222f, -297f), new Vector2(-223f, -283f), new Vector2(-227f, -268f), new Vector2(-232f, -255f),
                                           new Vector2(-240f, -243f), new Vector2(-249f, -232f), new Vector2(-260f, -222f), new Vector2(-273f, -215f),
                                           new Vector2(-286f, -209f), new Vector2(-300f, -206f), new Vector2(-315f, -204f), new Vector2(-329f, -206f),
                                           new Vector2(-344f, -209f), new Vector2(-357f, -215f), new Vector2(-369f, -222f), new Vector2(-381f, -232f),
                                           new Vector2(-390f, -243f), new Vector2(-398f, -255f), new Vector2(-403f, -268f), new Vector2(-407f, -283f),
                                           new Vector2(-408f, -297f), new Vector2(-407f, -312f), new Vector2(-403f, -326f), new Vector2(-398f, -339f),
                                           new Vector2(-390f, -352f), new Vector2(-381f, -363f), new Vector2(-369f, -372f), new Vector2(-357f, -380f),
                                           new Vector2(-344f, -385f), new Vector2(-329f, -389f), new Vector2(-315f, -390f), new Vector2(-300f, -389f),
                                           new Vector2(-286f, -385f), new Vector2(-273f, -380f), new Vector2(-260f, -372f), new Vector2(-249f, -363f),
                                           new Vector2(-240f, -352f), new Vector2(-232f, -339f), new Vector2(-227f, -326f), new Vector2(-223f, -312f),
                                           new Vector2(-222f, -297f) } },
                    Groups = new[] { 1, 1, 1, 1, 1, 1, 1 }, From = new[] { -1, -1, 1, 0, 3, 0, 5 }, KeyFrom = new[] { 4, 2, 6 },
                    Detached = true },
                new ShapeTree { Paths = new[] { new[] { new Vector2(812f, 273f) }, new[] { new Vector2(700f, 58f) }, new[] { new Vector2(743f, 18f) }, new[] { new Vector2(754f, 261f) },
                                                 new[] { new Vector2(707f, 225f) }, new[] { new Vector2(680f, 172f) }, new[] { new Vector2(870f, 261f) }, new[] { new Vector2(916f, 225f) },
                                                 new[] { new Vector2(944f, 172f) }, new[] { new Vector2(946f, 113f) }, new[] { new Vector2(924f, 58f) } },
                    Keys = new[] { new Vector2(800f, 1f), new Vector2(677f, 113f), new Vector2(880f, 18f), new Vector2(812f, 137f) }, Cap = new Vector2(612f, 44f),
                    Deco = new[] { new[] { new Vector2(948f, 137f), new Vector2(947f, 158f), new Vector2(942f, 179f), new Vector2(934f, 199f), new Vector2(922f, 217f), new Vector2(908f, 233f),
                                           new Vector2(892f, 247f), new Vector2(874f, 258f), new Vector2(854f, 267f), new Vector2(833f, 272f), new Vector2(812f, 273f), new Vector2(790f, 272f),
                                           new Vector2(770f, 267f), new Vector2(750f, 258f), new Vector2(731f, 247f), new Vector2(715f, 233f), new Vector2(701f, 217f), new Vector2(690f, 199f),
                                           new Vector2(682f, 179f), new Vector2(677f, 158f), new Vector2(675f, 137f), new Vector2(677f, 115f), new Vector2(682f, 94f), new Vector2(690f, 75f),
                                           new Vector2(701f, 56f), new Vector2(715f, 40f), new Vector2(731f, 26f), new Vector2(750f, 15f), new Vector2(770f, 7f), new Vector2(790f, 2f),
                                           new Vector2(812f, 0f), new Vector2(833f, 2f), new Vector2(854f, 7f), new Vector2(874f, 15f), new Vector2(892f, 26f), new Vector2(908f, 40f),
                                           new Vector2(922f, 56f), new Vector2(934f, 75f), new Vector2(942f, 94f), new Vector2(947f, 115f), new Vector2(948f, 137f) },
                                  new[] { new Vector2(688f, 79f), new Vector2(612f, 44f) }, new[] { new Vector2(754f, 13f), new Vector2(719f, -63f) }, new[] { new Vector2(870f, 13f), new Vector2(905f, -63f) },
                                  new[] { new Vector2(936f, 79f), new Vector2(1011f, 44f) } },
                    Groups = new[] { 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1 }, From = new[] { -1, -1, 1, 0, 3, 4, 0, 6, 7, 8, 9 }, KeyFrom = new[] { 2, 5, 10, 0 }, Detached = true, NoCapLines = true,
                    Caps = new[] { new Vector2(612f, 44f), new Vector2(719f, -63f), new Vector2(905f, -63f), new Vector2(1011f, 44f) }, CapKeys = new[] { new[] { 0, 1, 2, 3 } } },
            } },
            ["mirewalkers"] = new WeaponShape { CenterX = 0.5f, CenterY = 0.381f, Trees = new[] {
                new ShapeTree { Paths = new[] { new[] { new Vector2(-138f, -1f) }, new[] { new Vector2(-217f, 2f) }, new[] { new Vector2(-285f, 8f) }, new[] { new Vector2(-353f, 23f) },
                                                 new[] { new Vector2(-421f, 37f) }, new[] { new Vector2(-483f, 64f) }, new[] { new Vector2(-546f, 94f) }, new[] { new Vector2(-679f, 86f) } },
                    Keys = new[] { new Vector2(-579f, 188f) }, Cap = new Vector2(-96f, -246f), Deco = new Vector2[][] { },
                    Groups = new[] { 1, 1, 1, 1, 1, 1, 1, 1 }, From = new[] { -1, 0, 1, 2, 3, 4, 5, 6 }, KeyFrom = new[] { 6 }, CapFrom = 0 },
                new ShapeTree { Paths = new[] { new[] { new Vector2(138f, -1f) }, new[] { new Vector2(217f, 4f) }, new[] { new Vector2(276f, 7f) }, new[] { new Vector2(332f, 18f) },
                                                 new[] { new Vector2(387f, 31f) }, new[] { new Vector2(441f, 46f) }, new[] { new Vector2(493f, 70f) }, new[] { new Vector2(547f, 95f) },
                                                 new[] { new Vector2(622f, 48f) }, new[] { new Vector2(680f, 86f) } },
                    Keys = new[] { new Vector2(580f, 188f) }, Cap = new Vector2(97f, -246f), Deco = new Vector2[][] { },
                    Groups = new[] { 1, 1, 1, 1, 1, 1, 1, 1, 1, 1 }, From = new[] { -1, 0, 1, 2, 3, 4, 5, 6, 7, 8 }, KeyFrom = new[] { 7 }, CapFrom = 0 },
                new ShapeTree { Paths = new[] { new[] { new Vector2(-37f, 118f) }, new[] { new Vector2(33f, 189f) }, new[] { new Vector2(-27f, 264f) }, new[] { new Vector2(20f, 339f) },
                                                 new[] { new Vector2(0f, 431f) }, new[] { new Vector2(0f, -302f) } },
                    Keys = new[] { new Vector2(0f, 505f) }, Cap = new Vector2(0f, 592f), Deco = new Vector2[][] { },
                    Groups = new[] { 1, 1, 1, 1, 1, 1 }, From = new[] { -1, 0, 1, 2, 3, -1 }, KeyFrom = new[] { 4 } },
            } },
            ["ashkin"] = new WeaponShape { CenterX = 0.5f, CenterY = 0.3865f, Trees = new[] {
                new ShapeTree { Paths = new[] { new[] { new Vector2(-90f, -196f) }, new[] { new Vector2(-179f, -116f) }, new[] { new Vector2(-215f, -1f) }, new[] { new Vector2(-179f, 115f) },
                                                 new[] { new Vector2(-90f, 194f) }, new[] { new Vector2(-368f, 17f) }, new[] { new Vector2(-291f, 70f) } },
                    Keys = new[] { new Vector2(-263f, 220f), new Vector2(-143f, -276f), new Vector2(-368f, -90f) }, Cap = new Vector2(-317f, -157f), Deco = new Vector2[][] { },
                    Groups = new[] { 1, 1, 1, 1, 1, 1, 1 }, From = new[] { -1, 0, 1, 2, 3, 2, 5 }, KeyFrom = new[] { 4, 0, 5 } },
                new ShapeTree { Paths = new[] { new[] { new Vector2(90f, -196f) }, new[] { new Vector2(179f, -116f) }, new[] { new Vector2(214f, -1f) }, new[] { new Vector2(179f, 115f) },
                                                 new[] { new Vector2(90f, 194f) }, new[] { new Vector2(339f, 90f) }, new[] { new Vector2(143f, -277f) } },
                    Keys = new[] { new Vector2(263f, 220f) }, Cap = new Vector2(315f, -157f), Deco = new Vector2[][] { },
                    Groups = new[] { 1, 1, 1, 1, 1, 1, 1 }, From = new[] { -1, 0, 1, 2, 3, 4, 0 }, KeyFrom = new[] { 4 } },
                new ShapeTree { Paths = new[] { new[] { new Vector2(-1f, 118f) }, new[] { new Vector2(-1f, 194f) }, new[] { new Vector2(-1f, 271f) }, new[] { new Vector2(-1f, 349f) },
                                                 new[] { new Vector2(-1f, 425f) } },
                    Keys = new[] { new Vector2(-1f, 502f) }, Cap = new Vector2(-1f, 575f), Deco = new Vector2[][] { },
                    Groups = new[] { 1, 1, 1, 1, 1 }, From = new[] { -1, 0, 1, 2, 3 } },
            } },
        };
    }

    /// <summary>
    /// Plain public fields with no constructor logic, filled by object initializers. Any field an
    /// initializer leaves out keeps its default: null arrays, false flags and CapFrom of -1, so
    /// Caps, CapKeys and KeyFrom are null in several trees of the table. In every tree of the
    /// table, Paths, Groups and From have the same length, so entry i of each belongs to the same
    /// path.
    /// </summary>
    internal sealed class ShapeTree
    {
        /// <summary>
        /// Each inner array is one path of Vector2 points, in the same coordinate space as Keys,
        /// Cap, Caps and Deco, with values within about ±1060 on either axis. The berserkir trees
        /// mix two-point and one-point paths, and every other race uses single points. From,
        /// KeyFrom and CapFrom refer to positions in this array, so inserting or removing a path
        /// shifts every later index stored in those three fields.
        /// </summary>
        public Vector2[][] Paths;
        /// <summary>
        /// Points addressed by position from CapKeys, and matched in count by KeyFrom in most
        /// trees. That match is not guaranteed: frostborn's first tree has two keys but KeyFrom { 3
        /// }, so j = 1 is valid for Keys but out of range for KeyFrom. Reordering keys changes
        /// which point every CapKeys index names.
        /// </summary>
        public Vector2[] Keys;
        /// <summary>
        /// The single fallback point returned by CapAt whenever Caps is null or empty. Where Caps
        /// is set in the table, Caps[0] equals Cap, so index 0 gives the same point either way. In
        /// dwegir's second tree and wildwood's first tree, the first Deco polyline also starts at
        /// Cap.
        /// </summary>
        public Vector2 Cap;
        /// <summary>
        /// A list of polylines, each an ordered array of points. Every tree in the table sets it,
        /// often to an empty array, so it is never null there. Some are closed loops whose last
        /// point repeats the first, such as the 41-point ring in wildwood's second tree that starts
        /// and ends at (-222, -297). Others are two-point segments: in wildwood's third tree, four
        /// segments end exactly at its four Caps.
        /// </summary>
        public Vector2[][] Deco;
        /// <summary>
        /// One integer per path, with the same length as Paths and From in every tree. Every value
        /// is 1 except in berserkir, whose trees use 5, 2, 2, 2, then 4, 2, 2, 1, then 3, 2, 1, 1,
        /// 2. These are not point counts: berserkir's first path has two points, yet Groups[0] is
        /// 5.
        /// </summary>
        public int[] Groups;
        /// <summary>
        /// Each entry is -1 or the index of another path. Checked across the table, From[0] is
        /// always -1 and every other entry is -1 or smaller than its own index, so following From
        /// from any path ends at a -1 root with no cycle. New paths keep that property only if they
        /// point backward. Example: in dwegir's first tree, From[8] = 7, From[7] = 1 and From[1] =
        /// -1, a chain of three steps. Several trees have more than one root.
        /// </summary>
        public int[] From;
        /// <summary>
        /// Paths indices, all below that tree's Paths.Length, and not necessarily rising:
        /// wildwood's third tree lists 2, 5, 10, 0. The field is null in the third trees of
        /// runeblood, frostborn and ashkin, because their initializers omit it. It is shorter than
        /// Keys in frostborn's first tree, so any loop over it must be bounded by its own length.
        /// </summary>
        public int[] KeyFrom;
        /// <summary>
        /// Set only in dwegir's third tree and in wildwood's second and third trees. In each of
        /// these, From begins with two -1 entries, so the tree has at least two roots. Two-root
        /// trees without this flag also exist, such as dwegir's first tree.
        /// </summary>
        public bool Detached;
        /// <summary>
        /// Set only by wildwood's third tree, the one tree whose Deco already holds segments ending
        /// at every one of its Caps.
        /// </summary>
        public bool NoCapLines;
        /// <summary>
        /// Read through CapAt. Math.Min clamps only the top end, so a negative index throws
        /// IndexOutOfRangeException whenever Caps is non-empty. Example: wildwood's third tree has
        /// four Caps, so CapAt(1) returns (719, -63) and CapAt(9) returns (1011, 44). In wildwood's
        /// first tree, the single Cap entry equals Cap, so every index returns the same point.
        /// </summary>
        public Vector2[] Caps;
        /// <summary>
        /// Each inner array lists integers that fall within Keys' bounds, not within Paths. Three
        /// trees set it, each with one group: dwegir's first { 0, 1 } over four keys, wildwood's
        /// first { 3, 4, 5 } over six, and wildwood's third { 0, 1, 2, 3 } over four. Dwegir's
        /// first tree has no Caps, so CapAt there always yields Cap.
        /// </summary>
        public int[][] CapKeys;
        /// <summary>
        /// The -1 default covers every tree whose initializer omits the field, which is most of
        /// them. The table sets 10 in dwegir's second tree, 3 in hearthfolk's third tree and 0 in
        /// the first and second trees of mirewalkers, each below that tree's Paths.Length. Check
        /// for -1 before using the value as an index, because Paths[-1] throws.
        /// </summary>
        public int CapFrom = -1;
        /// <summary>
        /// The index is clamped to the last cap, so with 3 caps an index of 5 uses Caps[2]. With no
        /// caps, Cap is used.
        /// </summary>
        public Vector2 CapAt(int i) => (Caps == null || Caps.Length == 0)
            ? Cap : Caps[Math.Min(i, Caps.Length - 1)];
    }

    /// <summary>
    /// Public mutable fields with no validation. Every ByRace entry replaces the default Trees
    /// array with its own three-element array of non-null trees. The null slots therefore exist
    /// only on an instance created without assigning Trees.
    /// </summary>
    internal sealed class WeaponShape
    {
        /// <summary>
        /// Three slots, all initially null.
        /// </summary>
        public ShapeTree[] Trees = new ShapeTree[3];
        /// <summary>
        /// Defaults to 0, unlike CenterX, so a shape built without setting it gets 0 rather than
        /// 0.5. Every ByRace entry sets it, with values from 0.381 for mirewalkers to 0.589 for
        /// dwegir.
        /// </summary>
        public float CenterY;
        /// <summary>
        /// Every ByRace entry sets it explicitly, with values from 0.4325 for wildwood to 0.5396
        /// for frostborn. Runeblood, mirewalkers and ashkin restate the 0.5 default.
        /// </summary>
        public float CenterX = 0.5f;
    }
}
