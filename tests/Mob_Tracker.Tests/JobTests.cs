using System.Net;
using Decal.Adapter.Wrappers;
using Xunit;

namespace Mob_Tracker.Tests
{
    /// <summary>One test for each job in JOBS.md, through the plugin as the host loads it.</summary>
    public class JobTests
    {
        [Fact]
        public void Job01_LoadAndUnload()
        {
            using (Session s = new Session())
            {
                // Controls gets one entry per named control in the view resource, so this count
                // changes if the view gains or loses a named control.
                Assert.Equal(10, s.Plugin.Controls.Count);
                Assert.True(s.Plugin.Core.HotkeySystem.Exists("Next Tracked Mob"));
                Assert.True(s.Plugin.Core.HotkeySystem.Exists("Prev Tracked Mob"));
                s.Login();
                // The track-like name comes only from the downloaded map list; the cell needs dmap.png.
                s.Spawn(101, "Lost Chest", 1, 2, ObjectClass.Npc);
                // The sighting fields as asserted here: name, north-south and east-west to two
                // decimals, then the landblock (0 while Landcell is unset), then two fields that
                // stay the same in every test.
                Assert.Equal("Lost Chest|1.00|2.00|0|TD|Hero", s.Sighting());
                // Clicking CheckBox1 turns the map on, which draws the 512 x 512 base map.
                s.Control<CheckBoxWrapper>("CheckBox1").Click();
                Assert.Contains("[hud] drew a 512x512 image", s.Take());

                // After Unload the plugin must stay silent: /mob is no longer eaten, and neither a
                // spawn nor a hotkey press prints anything.
                s.Unload();
                Assert.Contains("[hud] disposed", s.Take());
                Assert.False(s.Command("/mob help"));
                s.Spawn(102, "Wolf");
                s.Plugin.Core.HotkeySystem.Press("Next Tracked Mob");
                Assert.Equal("", s.Take());
            }

            // With the map list out of reach the plugin still loads, logs why, and tracks.
            IWebProxy proxy = WebRequest.DefaultWebProxy;
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:9");
            try
            {
                using (Session s = new Session())
                {
                    s.Login();
                    s.Spawn(101, "Wolf", 1, 1);
                    Assert.Equal("Wolf|1.00|1.00|0|TD|Hero", s.Sighting());
                    // Wolf is tracked without the map list, so the tracked names come from the
                    // settings, not from the download.
                    Assert.Equal("{Wolf (1.00N 1.00E)}", s.Control<ListWrapper>("Listbox1").ToString());
                    // The failed download is written to the error log as a WebException instead of
                    // reaching the host, which is why the Session could load and log in.
                    Assert.Contains("WebException", s.ErrorLog);
                }
            }
            finally
            {
                WebRequest.DefaultWebProxy = proxy;
            }
        }

        [Fact]
        public void Job02_LoginAndLogoff()
        {
            // ShowMap set to True in the seeded settings is why the HUD shows at login without a
            // click and why CheckBox1 starts checked.
            using (Session s = new Session("<ShowMap>True</ShowMap>"))
            {
                s.Command("/mob debug");
                s.Login();
                string shown = s.Take();
                Assert.Contains("[chat 5] Sending mob spawn data to 127.0.0.1:21354", shown);
                Assert.Contains("[chat 5] Your mobdata contributions are tracked.", shown);
                Assert.Contains("[chat 5] There are 1 accounts logged on to this server.", shown);
                Assert.Contains("[hud] shown, alpha 192", shown);
                Assert.Equal("{*Wolf}", s.Control<ChoiceWrapper>("Combo1").ToString());
                Assert.Equal("{True | Undead; False | Bandits}", s.Control<ListWrapper>("Listbox2").ToString());
                Assert.True(s.Control<CheckBoxWrapper>("CheckBox1").Checked);
                // The plugin's timer prints Timer event lines while debug is on; this shows the
                // timer is running after login.
                Assert.True(s.Until(() => s.Take().Contains("Timer event")));

                s.Spawn(101, "Wolf");
                // Logoff must empty the tracked list, dispose the HUD and stop the timer; the
                // hotkey afterwards finds nothing tracked.
                s.Plugin.Core.CharacterFilter.LogOff();
                Assert.Equal(0, s.Control<ListWrapper>("Listbox1").RowCount);
                Assert.Contains("[hud] disposed", s.Take());
                s.Plugin.Core.HotkeySystem.Press("Next Tracked Mob");
                Assert.Contains("No mobs are being tracked.", s.Take());
                // False here means no timer line appeared for as long as Until waited, so the
                // timer stopped at logoff.
                Assert.False(s.Until(() => s.Take().Contains("Timer event")));

                // Logging in again reads the settings anew, not on top of the first login's.
                s.Login();
                Assert.Contains("[chat 5] Sending mob spawn data to 127.0.0.1:21354", s.Take());
                Assert.Equal("{*Wolf}", s.Control<ChoiceWrapper>("Combo1").ToString());
                Assert.Equal("{True | Undead; False | Bandits}", s.Control<ListWrapper>("Listbox2").ToString());
            }
        }

        [Fact]
        public void Job03_ReportSightings()
        {
            using (Session s = new Session())
            {
                s.Login();
                // Landcell 0x7D640013 is reported as 7d64: the upper 16 bits, in lower-case hex,
                // with the lower 16 bits dropped.
                s.Plugin.Host.Actions.Landcell = 0x7D640013;
                s.Spawn(101, "Rat", 12.3, 45.6);
                // 12.3 and 45.6 become 12.30 and 45.60: two decimals and no N or E letters, unlike
                // the list and chat text.
                Assert.Equal("Rat|12.30|45.60|7d64|TD|Hero", s.Sighting());
            }
        }

        [Fact]
        public void Job04_TrackChosenMobs()
        {
            using (Session s = new Session())
            {
                s.Login();
                s.Take();
                s.Spawn(101, "Wolf", 12.3, -45.6);
                // A negative east-west is shown as its size with W, so -45.6 reads 45.60W, while
                // the north-south 12.3 reads 12.30N.
                Assert.Equal("{Wolf (12.30N 45.60W)}", s.Control<ListWrapper>("Listbox1").ToString());
                string shown = s.Take();
                Assert.Contains("[chat 5] Wolf (12.30N 45.60W)", shown);
                Assert.Contains("[arrow] to 101 colour 90A0A0A0", shown);
                s.Plugin.Core.HotkeySystem.Press("Next Tracked Mob");
                // With one mob tracked, Next Tracked Mob selects that mob.
                Assert.Contains("[select] 101", s.Take());
            }
        }

        [Fact]
        public void Job05_DropTrackedMobs()
        {
            using (Session s = new Session())
            {
                s.Login();
                s.Spawn(101, "Wolf", 1, 1);
                s.Spawn(102, "Wolf", 1, 1);
                s.Spawn(103, "Wolf", 1, 1);
                s.Take();
                // Destroying a tracked object hides its arrow at once.
                s.Plugin.Core.RaiseItemDestroyed(101);
                Assert.Contains("[arrow] to 101 hidden", s.Take());

                // Moving 102 from 1,1 to 10,10 takes it out of tracking; the plugin drops it on
                // its own pass, not inside this call, so Until polls until one row is left.
                s.Plugin.Core.WorldFilter[102].MoveTo(10, 10);
                Assert.True(s.Until(() => s.Control<ListWrapper>("Listbox1").RowCount == 1));
                Assert.Contains("[arrow] to 102 hidden", s.Take());

                // TestButton clears the whole list: it hides the last arrow, announces it and
                // leaves no rows.
                s.Control<ButtonWrapper>("TestButton").RaiseClick();
                string shown = s.Take();
                Assert.Contains("[arrow] to 103 hidden", shown);
                Assert.Contains("[chat 5] List Cleared.", shown);
                Assert.Equal(0, s.Control<ListWrapper>("Listbox1").RowCount);
            }
        }

        [Fact]
        public void Job06_SpawnMaps()
        {
            using (Session s = new Session("<ShowMap>True</ShowMap>"))
            {
                s.Login();
                ChoiceWrapper maps = s.Control<ChoiceWrapper>("Combo2");
                // The spawn-map list comes from a download, so Until waits for its three entries.
                Assert.True(s.Until(() => maps.Count == 3));
                Assert.Equal("{Wolves, Bandits, Skeletons}", maps.ToString());
                s.Take();
                maps.Choose(1);
                // The base map and the downloaded overlay, both 512 x 512, in a new HUD.
                bool drawn = s.Until(() => s.Take().Contains("[hud] drew a 512x512 image\n[hud] drew a 512x512 image"));
                // The two draw lines must be next to each other in the output, since one Contains
                // checks both with the newline between them.
                Assert.True(drawn);
            }
        }

        [Fact]
        public void Job07_MapHud()
        {
            using (Session s = new Session())
            {
                s.Login();
                s.Take();
                // With no spawn map chosen the base map alone shows.
                s.Control<CheckBoxWrapper>("CheckBox1").Click();
                // The default map HUD is created at 24,64 with size 510 x 510, given a 512 x 512
                // image and shown at alpha 192, in that order.
                Assert.Contains("[hud] created at 24,64 size 510x510\n[hud] drew a 512x512 image\n[hud] shown, alpha 192", s.Take());
                // /mob nomap disposes the HUD and also unchecks CheckBox1, so the checkbox follows
                // the command.
                s.Command("/mob nomap");
                Assert.Contains("[hud] disposed", s.Take());
                Assert.False(s.Control<CheckBoxWrapper>("CheckBox1").Checked);
                s.Command("/mob map");
                Assert.Contains("[hud] shown", s.Take());
                // A new position recreates the HUD instead of moving it.
                s.Command("/mob mappos 60 40");
                Assert.Contains("[hud] created at 60,40 size 510x510", s.Take());
                // mapalpha takes a percentage: 40 percent of 255 is 102.
                s.Command("/mob mapalpha 40");
                Assert.Contains("[hud] shown, alpha 102", s.Take());
                // smallmap halves the HUD to 255 x 255 at the same position; largemap puts back
                // 510 x 510.
                s.Command("/mob smallmap");
                Assert.Contains("[hud] created at 60,40 size 255x255", s.Take());
                s.Command("/mob largemap");
                Assert.Contains("[hud] created at 60,40 size 510x510", s.Take());
                // A graphics reset disposes the HUD and builds a new one at the last position,
                // 60,40.
                s.Plugin.RaiseGraphicsReset();
                Assert.Contains("[hud] disposed\n[hud] created at 60,40", s.Take());
            }
        }

        [Fact]
        public void Job08_Arrows()
        {
            using (Session s = new Session())
            {
                s.Login();
                // cbShowArrows starts checked, so one click turns arrows off and the next spawn
                // gets no arrow.
                s.Control<CheckBoxWrapper>("cbShowArrows").Click();
                s.Spawn(101, "Wolf");
                Assert.DoesNotContain("[arrow]", s.Take());
                // /mob show turns arrows back on, as the next spawn's arrow shows.
                s.Command("/mob show");
                s.Spawn(102, "Wolf");
                Assert.Contains("[arrow] to 102 colour 90A0A0A0", s.Take());
                s.Command("/mob noarrows");
                s.Spawn(103, "Wolf");
                Assert.DoesNotContain("[arrow]", s.Take());
                // Red at arrowalpha 100 gives FFFF0000: an alpha of FF, the full 255, then the
                // red.
                s.Command("/mob showarrows");
                s.Command("/mob arrowcolor Red");
                s.Command("/mob arrowalpha 100");
                s.Spawn(104, "Wolf");
                Assert.Contains("[arrow] to 104 colour FFFF0000", s.Take());
            }
        }

        [Fact]
        public void Job09_NameList()
        {
            using (Session s = new Session())
            {
                s.Login();
                s.Spawn(101, "Rat");
                // Selecting a mob copies its name into TestEdit; selecting the character itself
                // next must not change it, so the box still reads Rat.
                s.Plugin.Core.RaiseItemSelected(101);
                s.Plugin.Core.RaiseItemSelected(Session.Me);
                Assert.Equal("Rat", s.Control<TextBoxWrapper>("TestEdit").Text);
                ButtonWrapper add = s.Control<ButtonWrapper>("btnAdd");
                ButtonWrapper remove = s.Control<ButtonWrapper>("btnRemove");
                s.Take();
                // Add appends Rat to Combo1, chooses it and saves the name list at once.
                add.RaiseClick();
                Assert.Contains("[chat 5] Rat added to list.", s.Take());
                Assert.Equal("{Wolf, *Rat}", s.Control<ChoiceWrapper>("Combo1").ToString());
                Assert.Contains("<MobNames><Name>Wolf</Name><Name>Rat</Name></MobNames>", s.Settings);
                add.RaiseClick();
                Assert.Contains("[chat 5] Rat already in list.", s.Take());
                s.Control<TextBoxWrapper>("TestEdit").Text = "";
                add.RaiseClick();
                Assert.Contains("[chat 5] There is no text in the edit box.", s.Take());

                // Remove takes the chosen Combo1 entry, Rat, and saves the shorter list.
                remove.RaiseClick();
                Assert.Contains("[chat 5] Rat removed from list.", s.Take());
                Assert.Contains("<MobNames><Name>Wolf</Name></MobNames>", s.Settings);
                // Contains passes if either of these two clicks reports that there is nothing to
                // remove.
                remove.RaiseClick();
                remove.RaiseClick();
                Assert.Contains("[chat 5] There is nothing to remove.", s.Take());
            }
        }

        [Fact]
        public void Job10_Groups()
        {
            using (Session s = new Session())
            {
                s.Login();
                ListWrapper groups = s.Control<ListWrapper>("Listbox2");
                // Column 0 is the check column, so each click toggles it: Bandits in row 1 turns
                // on, then Undead in row 0 turns off.
                groups.Click(1, 0);
                groups.Click(0, 0);
                Assert.Equal("{False | Undead; True | Bandits}", groups.ToString());
                Assert.Contains("<ActiveMobGroups><GroupName>Bandits</GroupName></ActiveMobGroups>", s.Settings);
                // Only mobs of an active group are tracked: the Skeleton is left out and the
                // Bandit is listed.
                s.Spawn(101, "Skeleton");
                s.Spawn(102, "Bandit");
                // A zero coordinate shows as 0.0 with no N, S, E or W.
                Assert.Equal("{Bandit (0.0 0.0)}", s.Control<ListWrapper>("Listbox1").ToString());
                s.Take();
                s.Command("/mob grouplist");
                // grouplist prints every group, then ActiveList:, then the active groups.
                Assert.Contains("[chat 5] Undead\n[chat 5] Bandits\n[chat 5] ActiveList:\n[chat 5] Bandits\n", s.Take());
            }
        }

        [Fact]
        public void Job11_SelectTrackedMobs()
        {
            using (Session s = new Session())
            {
                s.Login();
                s.Plugin.Core.HotkeySystem.Press("Next Tracked Mob");
                Assert.Contains("[chat 5] No mobs are being tracked.", s.Take());
                s.Spawn(101, "Wolf", 1, 0);
                s.Spawn(102, "Wolf", 2, 0);
                s.Take();
                // Clicking row 1 selects the second tracked mob, 102, and names it: the
                // north-south 2 reads 2.00N and the zero east-west reads 0.0.
                s.Control<ListWrapper>("Listbox1").Click(1, 0);
                Assert.Contains("[select] 102\n[chat 5] Selected Wolf (2.00N 0.0)", s.Take());
                // From 102, the last of two, Next wraps to 101, and Prev from 101 wraps back to
                // 102; Equal also shows that a hotkey selects with no chat line.
                s.Plugin.Core.HotkeySystem.Press("Next Tracked Mob");
                Assert.Equal("[select] 101\n", s.Take());
                s.Plugin.Core.HotkeySystem.Press("Prev Tracked Mob");
                Assert.Equal("[select] 102\n", s.Take());
            }
        }

        [Fact]
        public void Job12_RareFinds()
        {
            using (Session s = new Session())
            {
                s.Login();
                // A chat line of the form "name has discovered item!" is recorded as
                // server|finder|item, with the closing exclamation mark dropped.
                s.Plugin.Core.RaiseChatBoxMessage("Bob has discovered the Shiny Thing!", 5);
                Assert.Equal("Thistledown|Bob|Shiny Thing", s.Rare());
            }
        }

        [Fact]
        public void Job13_Commands()
        {
            using (Session s = new Session())
            {
                s.Login();
                s.Take();
                Assert.True(s.Command("/mob help"));
                // The help text ends each line with a newline, so the number of pieces minus one
                // is the line count: 13.
                Assert.Equal(13, s.Take().Split('\n').Length - 1);
                // Commands match in any case, so /MOB works like /mob.
                s.Command("/MOB anon");
                Assert.Equal("[chat 5] Your contributions are now anonymous.\n", s.Take());
                s.Command("/mob noanon");
                Assert.Equal("[chat 5] Your contributions are now recorded.\n", s.Take());
                s.Command("/mob dumpinternal");
                // dumpinternal prints nothing while debug is off.
                Assert.Equal("", s.Take());
                s.Command("/mob debug");
                s.Command("/mob dumpinternal");
                string shown = s.Take();
                Assert.Contains("[chat 5] DEBUG ON.", shown);
                Assert.Contains("[chat 11] Settings File Location:", shown);
                Assert.Contains("[chat 11] Error Log Location:", shown);
                s.Command("/mob nodebug");
                s.Command("/mob dumpinternal");
                // DEBUG OFF is the last line, so dumpinternal added nothing after nodebug.
                Assert.EndsWith("[chat 5] DEBUG OFF.\n", s.Take());
                // An unknown subcommand is still eaten and answered with a pointer to help.
                Assert.True(s.Command("/mob fly"));
                Assert.Equal("[chat 5] Unknown MOB command. Type /MOB HELP for a menu of commands.\n", s.Take());
                // A bare /mob, /mob run into the next word, and /mob inside another command all go
                // to the game, and the plugin prints nothing for them.
                Assert.False(s.Command("/mob"));
                Assert.False(s.Command("/mobhelp"));
                Assert.False(s.Command("/say /mob help"));
                Assert.Equal("", s.Take());
            }
        }

        [Fact]
        public void Job14_Settings()
        {
            using (Session s = new Session("<MobMaxTime>90</MobMaxTime>"))
            {
                s.Login();
                s.Command("/mob anon");
                // The total minutes, not the minutes part of 1:30.
                Assert.Contains("<MobMaxTime>90</MobMaxTime>", s.Settings);
                s.Command("/mob arrowalpha 100");
                s.Command("/mob mapalpha 40");
                s.Command("/mob mappos 60 40");
                s.Command("/mob noarrows");
                string saved = s.Settings;
                Assert.Contains("<ArrowColor>ffa0a0a0</ArrowColor>", saved);
                // The alpha 102 that mapalpha 40 gives is saved as hex 66; arrowalpha 100 is saved
                // as ff ahead of the grey.
                Assert.Contains("<MapHUDAlpha>66</MapHUDAlpha>", saved);

                // Unload then Load starts a fresh plugin that must read everything back from the
                // saved file.
                s.Unload();
                s.Load();
                s.Take();
                s.Login();
                Assert.Contains("[chat 5] Your mobdata contributions are anonymous.", s.Take());
                Assert.False(s.Control<CheckBoxWrapper>("cbShowArrows").Checked);
                s.Command("/mob showarrows");
                s.Spawn(101, "Wolf");
                Assert.Contains("[arrow] to 101 colour FFA0A0A0", s.Take());
                s.Command("/mob map");
                Assert.Contains("[hud] created at 60,40 size 510x510\n[hud] drew a 512x512 image\n[hud] shown, alpha 102", s.Take());
                // After the reload and a later save, MobMaxTime still reads 90.
                Assert.Contains("<MobMaxTime>90</MobMaxTime>", s.Settings);
            }
        }

        [Fact]
        public void Job15_ErrorLog()
        {
            using (Session s = new Session())
            {
                s.Login();
                // Far west lies off the dungeon mask's left edge, where reading the pixel throws.
                s.Spawn(101, "Rat", 0, -200);
                s.Spawn(102, "Rat", 0, -200);
                // Each failing spawn logs one entry that names WorldFilter_CreateObject; splitting
                // on that name gives one more piece than there are entries, so two spawns give 2.
                Assert.Equal(2, s.ErrorLog.Split(new[] { "MobTracker.WorldFilter_CreateObject" }, 0).Length - 1);
                s.Spawn(103, "Rat", 1, 1);
                // The handler keeps working after the errors: the next ordinary spawn is still
                // reported.
                Assert.Equal("Rat|1.00|1.00|0|TD|Hero", s.Sighting());
            }
        }
    }
}
