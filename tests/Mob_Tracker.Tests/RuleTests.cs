/*
 * Drives the tracker plugin through a Session and checks what it produced: UDP datagrams, chat
 * lines, list box text and hotkey selections. Each test logs in, then spawns world objects or
 * raises chat and command text. Every test opens its Session in a using block, so it gets its own
 * settings folder and both ports are released before the next test binds them.
 */
using Decal.Adapter.Wrappers;
using Xunit;

namespace Mob_Tracker.Tests
{
    /// <summary>The rules, branches and error paths that the jobs rest on.</summary>
    public class RuleTests
    {
        [Fact]
        public void SightingWireFormat()
        {
            using (Session s = new Session())
            {
                s.Login("frostfell");
                // The landcell is set before any spawn, and every sighting then carries "a9b4",
                // its upper four hex digits in lowercase, as the expected strings show.
                s.Plugin.Host.Actions.Landcell = unchecked((int)0xA9B40021);
                s.Spawn(101, "Rat", 0, -3.5);
                // The fields are split by "|": name, north-south, east-west, landcell prefix,
                // "FF", then the character name. A zero coordinate prints as "0.0" and any other
                // gets two decimals, as -3.5 gives "-3.50".
                Assert.Equal("Rat|0.0|-3.50|a9b4|FF|Hero", s.Sighting());
                // East of the dungeon mask's right edge is overworld as well.
                s.Spawn(102, "Rat", -42.1, 150);
                Assert.Equal("Rat|-42.10|150.00|a9b4|FF|Hero", s.Sighting());
                // Because the next datagram read is the chest's, the "Guard" NPC sent nothing,
                // while the NPC named "Lost Chest" was reported.
                s.Spawn(103, "Guard", 1, 1, ObjectClass.Npc);
                s.Spawn(104, "Lost Chest", 1, 1, ObjectClass.Npc);
                Assert.Equal("Lost Chest|1.00|1.00|a9b4|FF|Hero", s.Sighting());
                // After "/mob anon" the last two fields are gone, so the sighting has four fields.
                s.Command("/mob anon");
                s.Spawn(105, "Rat", 1, 1);
                Assert.Equal("Rat|1.00|1.00|a9b4", s.Sighting());
            }
        }

        [Fact]
        public void NamesMatchExactlyInComboAndActiveGroupsOnly()
        {
            using (Session s = new Session())
            {
                s.Login();
                // "wolf" and "Wolf Pup" fail the exact match to "Wolf". "Bandit" belongs to a
                // group that is not listed as active. Only Skeleton, from the active Undead group,
                // and Wolf reach the list.
                s.Spawn(101, "wolf");
                s.Spawn(102, "Wolf Pup");
                s.Spawn(103, "Bandit");
                s.Spawn(104, "Skeleton");
                s.Spawn(105, "Wolf");
                Assert.Equal("{Skeleton (0.0 0.0); Wolf (0.0 0.0)}", s.Control<ListWrapper>("Listbox1").ToString());
            }
        }

        [Fact]
        public void ExpiryByDistanceAndByAge()
        {
            using (Session s = new Session())
            {
                s.Login();
                s.Spawn(101, "Wolf", 3, 0);
                // The Wolf at 3 north stays listed, while the one 3.1 east is hidden, so the
                // distance cutoff lies between those two values.
                s.Spawn(102, "Wolf", 0, 3.1);
                // Until polls because the hiding is not done inside Spawn. Each poll's Take clears
                // the buffer, so the line must appear within a single batch.
                Assert.True(s.Until(() => s.Take().Contains("[arrow] to 102 hidden")));
                Assert.Equal("{Wolf (3.00N 0.0)}", s.Control<ListWrapper>("Listbox1").ToString());
            }
            // A MobMaxTime of 0 comes first in the file, so it wins over the base 30, and a mob at
            // the origin expires by age alone.
            using (Session s = new Session("<MobMaxTime>0</MobMaxTime>"))
            {
                s.Login();
                s.Spawn(101, "Wolf");
                Assert.True(s.Until(() => s.Take().Contains("[arrow] to 101 hidden")));
            }
        }

        [Fact]
        public void HotkeysWrapBothWaysAndKeepASingleMob()
        {
            using (Session s = new Session())
            {
                s.Login();
                HotkeySystem keys = s.Plugin.Core.HotkeySystem;
                s.Spawn(101, "Wolf");
                // This clears the spawn output, so only the select lines are compared.
                s.Take();
                keys.Press("Prev Tracked Mob");
                keys.Press("Next Tracked Mob");
                // With one mob, Prev and Next both select it.
                Assert.Equal("[select] 101\n[select] 101\n", s.Take());
                s.Spawn(102, "Wolf");
                s.Spawn(103, "Wolf");
                s.Take();
                keys.Press("Prev Tracked Mob");
                keys.Press("Prev Tracked Mob");
                keys.Press("Next Tracked Mob");
                keys.Press("Next Tracked Mob");
                // The first Prev wraps from 101 back to 103, the next Prev goes to 102, Next
                // returns to 103, and the last Next wraps around to 101.
                Assert.Equal("[select] 103\n[select] 102\n[select] 103\n[select] 101\n", s.Take());
            }
        }

        [Fact]
        public void RareFindsOnlyInColourFiveAfterAName()
        {
            using (Session s = new Session())
            {
                s.Login();
                // The colour 4 line and the colour 5 line with no name before " has discovered"
                // send nothing. Only the third line reaches the Rare port.
                s.Plugin.Core.RaiseChatBoxMessage("Bob has discovered the Red Gem!", 4);
                s.Plugin.Core.RaiseChatBoxMessage(" has discovered the Blue Gem!", 5);
                s.Command("/mob anon");
                s.Plugin.Core.RaiseChatBoxMessage("Bob has discovered the Green Gem!!", 5);
                // The fields are server, finder and item. Anon swaps the finder for "Anonymous
                // User", and both trailing "!" are gone from the item.
                Assert.Equal("Thistledown|Anonymous User|Green Gem", s.Rare());
            }
        }

        [Fact]
        public void CommandArgumentsMissingWrongOrOutOfRange()
        {
            using (Session s = new Session())
            {
                s.Login();
                s.Take();
                s.Command("/mob arrowalpha");
                s.Command("/mob mapalpha");
                s.Command("/mob mappos 5");
                s.Command("/mob mappos -5 10");
                // Leaving out the value for arrowalpha, mapalpha or mappos prints nothing at all.
                Assert.Equal("", s.Take());
                s.Command("/mob arrowcolor");
                Assert.StartsWith("[chat 5] You must specify the color by name. EXAMPLE USAGE: /MOB ARROWCOLOR RED\n", s.Take());
                s.Command("/mob arrowalpha 101");
                s.Command("/mob arrowalpha half");
                string refused = "[chat 5] Unable to set color. Alpha ranges from 0-100(in percent). EXAMPLE USAGE: /MOB ARROWALPHA 50\n";
                // An out-of-range 101 and the non-numeric "half" both produce the same refusal
                // line.
                Assert.Equal(refused + refused, s.Take());
                s.Command("/mob mapalpha 101");
                s.Command("/mob mapalpha half");
                refused = "[chat 5] Unable to set alpha. Alpha ranges from 0-100(in percent). EXAMPLE USAGE: /MOB MAPALPHA 50\n";
                Assert.Equal(refused + refused, s.Take());
                s.Command("/mob mappos left top");
                Assert.Equal("[chat 5] Unable to set position. EXAMPLE USAGE: /MOB MAPPOS 60 40\n", s.Take());

                // An unknown colour name gives black, keeping the alpha; the map kept its place and alpha.
                s.Command("/mob arrowcolor NoSuchColour");
                s.Spawn(101, "Wolf");
                Assert.Contains("[arrow] to 101 colour 90000000", s.Take());
                s.Command("/mob map");
                // The map's position, size and alpha here are the values that the refused mappos
                // and mapalpha commands left unchanged.
                Assert.Contains("[hud] created at 24,64 size 510x510\n[hud] drew a 512x512 image\n[hud] shown, alpha 192", s.Take());
            }
        }
    }
}
