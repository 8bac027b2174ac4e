using System.Collections;
using System.Linq;
using HarmonyLib;
using Xunit;

namespace Tests
{
    /// <summary>What the tests do in a booted game through the plugins' own code, as the race and talent screens do.</summary>
    internal static class World
    {
        /// <summary>Gives the player the race (null: none) as the race screen does.</summary>
        internal static void SetRace(Player p, string race)
        {
            AccessTools.Method("OriginalRaces.Effects:SetRace").Invoke(null, new object[] { p, OriginalRaces.Races.Get(race) });
        }

        internal static ItemDrop.ItemData Give(Player p, string prefab, int amount = 1)
        {
            p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(prefab), amount);
            return p.GetInventory().GetAllItems().Last(i => i.m_dropPrefab.name == prefab);
        }

        private static object Progress(string method, params object[] args)
        {
            return AccessTools.Method("RentaZa.Progress:" + method).Invoke(null, args);
        }

        /// <summary>Learns each node id (given once a rank, a path of predecessors first) as the talent screen does, then applies.</summary>
        internal static void Learn(params string[] ids)
        {
            IDictionary byId = (IDictionary)AccessTools.Field("RentaZa.Talents:ById").GetValue(null);
            foreach (string id in ids)
            {
                Learn(byId[id]);
            }
            Progress("Apply");
        }

        /// <summary>Learns one rank of the node, a predecessor first where it needs one.</summary>
        internal static void Learn(object node)
        {
            object[] before = (object[])AccessTools.Field(node.GetType(), "Predecessors").GetValue(node);
            if ((int)Progress("Rank", node) == 0 && before.Length > 0 && before.All(n => (int)Progress("Rank", n) == 0))
            {
                Learn(before[0]);
            }
            Assert.True((bool)Progress("Learn", node), Progress("WhyNot", node) as string);
        }

        internal static string[] Ranks(string id, int n)
        {
            return Enumerable.Repeat(id, n).ToArray();
        }
    }
}
