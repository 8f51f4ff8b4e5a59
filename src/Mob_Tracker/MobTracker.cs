/*
 * Watches every object the client creates, reports each monster sighting to a remote log server
 * over UDP, and tracks the monsters whose names are in the user's list (Combo1) or in an active
 * name group, pointing 3D arrows at them. Settings live in an XML file. LoadMobList reads it at
 * each login, and SaveMobList rewrites it whenever the view or the /MOB command changes a stored
 * setting. A three-second timer, enabled at login, drops tracked entries that are too far away or
 * too old, rebuilds Listbox1 from TrackedList, and recovers the map hud. Its first tick also fills
 * Combo2 from the spawn map list downloaded in Startup. That downloaded document is shared state:
 * LoadMobList takes the log server from it only until the timer has consumed it. Rare-discovery
 * chat lines go to a second UDP port on the same host.
 */
using System.IO;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.Net.Sockets;

using Decal.Adapter;
using Decal.Adapter.Wrappers;

namespace Mob_Tracker
{
    /// <summary>
    /// WireUpControlEvents connects each method marked ControlEvent to its control. View loads the
    /// embedded view XML, whose control names must match the ControlReference fields below.
    /// </summary>
    [WireUpControlEvents]
    [View(  @"Mob_Tracker.ViewXML.mainView.xml")]

    public class MobTracker:PluginBase
    {
        /// <summary>
        /// Chat colour indices passed to AddChatText: MessageColor for normal output, and
        /// DebugMessageColor for debug output, which is shown only while DebugMode is on.
        /// </summary>
        int MessageColor = 5;
        int DebugMessageColor = 11;
        /// <summary>
        /// Default log server host and port. LoadMobList replaces both, from the downloaded list or
        /// from the settings file, before it creates the UDP clients, and SaveMobList writes them
        /// back.
        /// </summary>
        string ServerName = "203.0.113.25";
        int ServerPort = 21354;
        /// <summary>
        /// Port for rare-discovery reports. Unlike ServerPort it is neither loaded nor saved, so it
        /// always comes from this field.
        /// </summary>
        int RareServerPort = 21345;
        /// <summary>
        /// ARGB arrow colour parsed from hex. The value is larger than int.MaxValue, and
        /// Convert.ToInt32 with base 16 reads it as two's complement, so the field holds a negative
        /// int. The top byte is the alpha that SetArrowAlpha replaces and SetArrowColor keeps.
        /// </summary>
        int ArrowColor = System.Convert.ToInt32("90A0A0A0",16);
        /// <summary>
        /// Read only at the moment a mob is first tracked, so changing it leaves existing arrows as
        /// they are.
        /// </summary>
        bool ShowArrows = true;
        /// <summary>
        /// Distance limit for the timer: entries farther than this from the player, as measured by
        /// WorldFilter.Distance, are dropped on the next tick.
        /// </summary>
        int MaxDistance = 3;
        /// <summary>
        /// Position in TrackedList's enumeration order that a hotkey last selected. -1 means none,
        /// and the hotkey handler wraps it back into range.
        /// </summary>
        int CurrentMobIndex = -1;
        /// <summary>
        /// Map hud opacity and geometry. They apply only when BuildHUD creates a new hud, so every
        /// change goes through DestroyHUD first. Alpha is saved and loaded in hex, the other values
        /// in decimal.
        /// </summary>
        int MapHUDAlpha = 192;
        int MapHUDWidth = 510;
        int MapHUDHeight = 510;
        int MapHUDTop = 64;
        int MapHUDLeft = 24;

        /// <summary>
        /// Replace is case-sensitive, so the file name is stripped only when it matches exactly.
        /// The result is only displayed, by /MOB DUMPINTERNAL.
        /// </summary>
        private static string PluginPath = System.Reflection.Assembly.GetExecutingAssembly().Location.Replace(@"mob tracker.dll", "");

        /// <summary>
        /// Path under the roaming application data folder. The catch blocks in this class pass it
        /// to the error logger.
        /// </summary>
        public string errorLogFile
        {
            get { return System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + @"\Quillmoor Addons\Mob Tracker\MobTrackerErrorLog.txt"; }
        }

        /// <summary>
        /// Settings XML that LoadMobList reads and SaveMobList overwrites in full. Its folder must
        /// already exist, or the writer constructor and XmlDocument.Load throw and the error is
        /// logged.
        /// </summary>
        private static string SettingsFileSpec
        {
            get { return System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + @"\Quillmoor Addons\Mob Tracker\MobTrackerSettings.xml"; }
        }

        /// <summary>
        /// Age limit for a tracked entry, measured from when it was added. LoadMobList may replace
        /// it in whole minutes. The field is static, so every instance of the class shares it.
        /// </summary>
        private static TimeSpan MobMaxTime = TimeSpan.FromMinutes(30);

        //Add Items as we found that we have to Track;
        private class TrackedObject
        {
            /// <summary>
            /// World object as seen at creation. Its Id is the TrackedList key and is used for
            /// distance checks and in-game selection.
            /// </summary>
            public WorldObject objWorld;
            /// <summary>
            /// Arrow pointing at the object, or null when ShowArrows was off at detection. The
            /// timer, ItemDestroyed and the clear button hide it before they drop the entry.
            /// </summary>
            public D3DObj objD3D;
            /// <summary>
            /// Time of detection, compared against MobMaxTime on each tick.
            /// </summary>
            public DateTime TimeStamp;
        }

        /// <summary>
        /// Tracked mobs keyed by world object id. Listbox1 row clicks and hotkey cycling both rely
        /// on this dictionary's enumeration order, which BuildTrackedList reproduces in the list on
        /// every tick.
        /// </summary>
        Dictionary<int, TrackedObject> TrackedList;

        /// <summary>
        /// Both clients are created by LoadMobList with a fixed remote endpoint. They are null
        /// until the first login, so the senders check for null first.
        /// </summary>
        UdpClient UDPServer;
        UdpClient UDPRareServer;

        //Timer to remove objects when they are no longer within tracking distance.
        System.Windows.Forms.Timer MyTimer;

        /// <summary>
        /// Fields bound by name to view controls. TestEdit holds the name that btnAdd puts into
        /// Combo1, the user's own track list. Combo2 lists the downloaded spawn maps. Listbox1
        /// shows tracked mobs, and Listbox2 shows name groups with a check column.
        /// </summary>
        [ControlReference("TestButton")]
        ButtonWrapper TestButton;
        [ControlReference("TestEdit")]
        TextBoxWrapper TestEdit;
        [ControlReference("btnAdd")]
        ButtonWrapper btnAdd;
        [ControlReference("btnRemove")]
        ButtonWrapper btnRemove;
        [ControlReference("Combo1")]
        ChoiceWrapper Combo1;
        [ControlReference("Listbox1")]
        ListWrapper Listbox1;
        [ControlReference("Listbox2")]
        ListWrapper Listbox2;
        [ControlReference("Combo2")]
        ChoiceWrapper Combo2;

        /// <summary>
        /// CheckBox1 mirrors ShowMap and cbShowArrows mirrors ShowArrows, and LoadMobList sets both
        /// from the settings file.
        /// </summary>
        [ControlReference("CheckBox1")]
        CheckBoxWrapper CheckBox1;
        [ControlReference("cbShowArrows")]
        CheckBoxWrapper cbShowArrows;
        /// <summary>
        /// DebugMode is never saved, so it starts false in each new instance. ShowMap and Anonymous
        /// are persisted by SaveMobList.
        /// </summary>
        bool DebugMode;
        bool ShowMap;
        bool Anonymous;

        /// <summary>
        /// Creates the timer disabled. CharacterFilter_Login enables it after LoadMobList has run,
        /// and Logoff disables it. It is a Windows Forms timer, so Tick runs on the message loop
        /// rather than on a pool thread.
        /// </summary>
        private void initTimer()
        {

            MyTimer = new System.Windows.Forms.Timer();
            MyTimer.Interval = 3000;
            MyTimer.Tick += new EventHandler(MyTimer_Tick);

        }

        /// <summary>
        /// Only disables the timer; the Tick subscription stays in place.
        /// </summary>
        private void destroyTimer()
        {

            MyTimer.Enabled = false;

        }

        /// <summary>
        /// mHud is the map overlay, which BuildHUD creates lazily and DestroyHUD disposes.
        /// LoadingMobList suppresses saves during a load. xmlDoc is the spawn map list downloaded
        /// in Startup; BuildMobSpawnMapList sets it to null once it has been used, and
        /// MapListPending stays true until then.
        /// </summary>
        Hud mHud;
        bool LoadingMobList;
        XmlDocument xmlDoc;
        bool MapListPending;
        /// <summary>
        /// Name groups from the settings file, mapping each group name to its mob names. A group
        /// affects tracking only while its name is also in ActiveMobGroups, which the check column
        /// of Listbox2 edits.
        /// </summary>
        Dictionary<string, StringCollection> MobGroups;
        StringCollection ActiveMobGroups;
        /// <summary>
        /// Every three seconds, collects the ids of entries beyond MaxDistance or older than
        /// MobMaxTime and hides their arrows. It removes them only after the loop, because removing
        /// from a Dictionary while enumerating it throws. It then rebuilds Listbox1, applies the
        /// spawn map list if still pending, and recovers the hud. Any failure only prints a chat
        /// line.
        /// </summary>
        private void MyTimer_Tick(object obj, EventArgs e)
        {
            try
            {

                List<int> IDS = new List<int>();
                Display("Timer event", true);
                foreach (int WOID in TrackedList.Keys)
                {
                    TrackedObject o = TrackedList[WOID];
                    Display("Checking object at distance " + Core.WorldFilter.Distance(o.objWorld.Id, MyID, false).ToString(), true);
                    // Example: with MaxDistance 3 and MobMaxTime 30 minutes, an entry at distance
                    // 2 that was added 31 minutes ago is dropped, and so is one at distance 4 that
                    // was added a second ago.
                    if (Core.WorldFilter.Distance(o.objWorld.Id, MyID) > MaxDistance || (System.DateTime.Now.Subtract(o.TimeStamp) > MobMaxTime))
                    {
                        IDS.Add(WOID);
                        if (o.objD3D != null)
                        {
                            o.objD3D.Visible = false;
                        }
                        // Nulling the loop variable only clears the local; the entry stays in
                        // TrackedList until the removal loop below.
                        o = null;
                    }
                }
                if (IDS.Count > 0)
                {
                    foreach (int ID in IDS)
                    {
                        TrackedList.Remove(ID);
                    }
                    IDS.Clear();
                }
                IDS = null;
                // Rebuilding from TrackedList also clears the rows that WorldFilter_CreateObject
                // added directly, including rows for ids that were already tracked.
                BuildTrackedList();

                // The downloaded list is applied here rather than in Startup, so Combo2 fills on
                // the first tick, which comes only after a login has enabled the timer.
                if (MapListPending)
                {
                    BuildMobSpawnMapList();
                }
                // BuildHUD does nothing while the hud exists and is not lost, so this call only
                // recovers a missing or lost hud when ShowMap is on.
                BuildHUD();
            }
            catch
            {
                Display("Error in Timer Tick", false);
            }

        }

        /// <summary>
        /// Adds the text of each MobNames/MobName node to Combo2, then drops the document. An empty
        /// document, such as one whose download failed, leaves MapListPending true, so each later
        /// tick checks again.
        /// </summary>
        private void BuildMobSpawnMapList()
        {
            if (xmlDoc.HasChildNodes)
            {
                MapListPending = false;
                XmlNodeList MobNames = xmlDoc.SelectNodes("MobNames/MobName");
                foreach (XmlNode MobNode in MobNames)
                {
                    Combo2.Add(MobNode.InnerText, null);
                }
                // From here on the field is null, so LoadMobList stops reading the log server and
                // TrackLikeMobList from it and uses the settings file instead.
                xmlDoc = null;
            }
        }

        private void initD3D()
        {

        }

        private void destroyD3D()
        {

        }
        /// <summary>
        /// Subscribes the handler that drops a tracked mob as soon as the client destroys its
        /// object. destroyNetEvents removes it in Shutdown.
        /// </summary>
        private void initNetEvents()
        {
            Core.ItemDestroyed += new EventHandler<ItemDestroyedEventArgs>(Core_ItemDestroyed);
        }

        /// <summary>
        /// Hides the arrow and removes the entry at once, while Listbox1 keeps the row until the
        /// next tick rebuilds it. Untracked ids are ignored.
        /// </summary>
        private void Core_ItemDestroyed(object sender, ItemDestroyedEventArgs e)
        {
            try
            {
                //This event is what stops the arrows from being drawn after a mob dies.
                if (TrackedList.ContainsKey(e.ItemGuid))
                {
                    if (TrackedList[e.ItemGuid].objD3D != null)
                    {
                        TrackedList[e.ItemGuid].objD3D.Visible = false;
                    }
                    TrackedList.Remove(e.ItemGuid);
                }
            }
            catch (Exception ex) { errorLogging.LogError(errorLogFile, ex); }
        }

        /// <summary>
        /// Unsubscribing with a new delegate works because delegate removal matches on target and
        /// method, not on the delegate instance.
        /// </summary>
        private void destroyNetEvents()
        {
            Core.ItemDestroyed -= new EventHandler<ItemDestroyedEventArgs>(Core_ItemDestroyed);
        }


        /// <summary>
        /// Login loads the settings, LoginComplete records the player's id, Logoff stops tracking,
        /// and item selection copies a monster's name into the edit box.
        /// </summary>
        private void initCharStats()
        {
            Core.CharacterFilter.Logoff += new EventHandler<LogoffEventArgs>(CharacterFilter_Logoff);
            Core.CharacterFilter.LoginComplete += new EventHandler(CharacterFilter_LoginComplete);
            Core.CharacterFilter.Login += new EventHandler<LoginEventArgs>(CharacterFilter_Login);
            Core.ItemSelected += new EventHandler<ItemSelectedEventArgs>(Core_ItemSelected);
        }

        /// <summary>
        /// Lets the user pick a monster in game and then press btnAdd to track it by name. Any
        /// exception here is swallowed without logging.
        /// </summary>
        private void Core_ItemSelected(object sender, ItemSelectedEventArgs e)
        {
            Display("ItemSelected Event",true);
            try
            {
                WorldObject MyWO = Core.WorldFilter[e.ItemGuid];
                if (MyWO.ObjectClass == ObjectClass.Monster)
                {
                    // Only monsters fill the edit box; selecting anything else leaves it
                    // unchanged.
                    TestEdit.Text = MyWO.Name;
                }
            }
            catch { }
        }

        private void destroyCharStats()
        {
            Core.CharacterFilter.Logoff -= new EventHandler<LogoffEventArgs>(CharacterFilter_Logoff);
            Core.CharacterFilter.LoginComplete -= new EventHandler(CharacterFilter_LoginComplete);
            Core.CharacterFilter.Login -= new EventHandler<LoginEventArgs>(CharacterFilter_Login);
            Core.ItemSelected -= new EventHandler<ItemSelectedEventArgs>(Core_ItemSelected);

        }

        private void CharacterFilter_ActionComplete(object sender, EventArgs e)
        {
        }

        private void CharacterFilter_SpellCast(object sender, SpellCastEventArgs e)
        {
        }

        private void CharacterFilter_ChangeEnchantments(object sender, ChangeEnchantmentsEventArgs e)
        {
        }

        private void CharacterFilter_ChangeFellowship(object sender, ChangeFellowshipEventArgs e)
        {
        }

        private void CharacterFilter_ChangePlayer(object sender, ChangePlayerEventArgs e)
        {
        }

        private void CharacterFilter_ChangePortalMode(object sender, ChangePortalModeEventArgs e)
        {
        }

        private void CharacterFilter_ChangeSettings(object sender, SettingsEventArgs e)
        {
        }

        private void CharacterFilter_ChangeShortcut(object sender, ChangeShortcutEventArgs e)
        {
        }

        private void CharacterFilter_ChangeSpellbar(object sender, ChangeSpellbarEventArgs e)
        {
        }

        private void CharacterFilter_ChangeVital(object sender, ChangeVitalEventArgs e)
        {
        }

        private void CharacterFilter_ChangeExperience(object sender, ChangeExperienceEventArgs e)
        {
        }

        private void CharacterFilter_Death(object sender, DeathEventArgs e)
        {
        }

        /// <summary>
        /// LoadMobList must run before the timer starts. The first tick consumes the downloaded
        /// list, and after that LoadMobList can no longer take the log server from it. LoadMobList
        /// also creates the UDP clients that the sighting and rare reports use.
        /// </summary>
        private void CharacterFilter_Login(object sender, LoginEventArgs e)
        {
            LoadMobList();
            MyTimer.Enabled = true;
        }

        int MyID;
        /// <summary>
        /// MyID is the player's id, which the timer's distance checks use. BuildHUD here shows the
        /// map if the settings loaded at Login turned ShowMap on.
        /// </summary>
        private void CharacterFilter_LoginComplete(object sender, EventArgs e)
        {
            Display("There are " + Core.CharacterFilter.ServerPopulation.ToString() + " accounts logged on to this server.", false);

            MyID = Core.CharacterFilter.Id;
            BuildHUD();
        }

        /// <summary>
        /// Stops the timer, empties the tracked list and Listbox1, and disposes the hud. The UDP
        /// clients stay open until the next login's LoadMobList closes and replaces them.
        /// </summary>
        private void CharacterFilter_Logoff(object sender, LogoffEventArgs e)
        {
            MyTimer.Enabled = false;
            TrackedList.Clear();
            Listbox1.Clear();
            DestroyHUD();
        }

        private void CharacterFilter_SpellbookChange(object sender, SpellbookEventArgs e)
        {
        }

        private void CharacterFilter_StatusMessage(object sender, StatusMessageEventArgs e)
        {
        }

        /// <summary>
        /// Only CreateObject is subscribed, so every newly created object passes through
        /// WorldFilter_CreateObject.
        /// </summary>
        private void initWorldFilter()
        {
            Core.WorldFilter.CreateObject += new EventHandler<CreateObjectEventArgs>(WorldFilter_CreateObject);
        }

        private void WorldFilter_ChangeObject(object sender, ChangeObjectEventArgs e)
        {
        }

        /// <summary>
        /// An object is handled when the client classes it as a monster or when its exact name is
        /// in TrackLikeMobList, which only the downloaded list fills.
        /// </summary>
        private bool TrackLikeMob(WorldObject WO)
        {
            if ((WO.ObjectClass == ObjectClass.Monster) || (TrackLikeMobList.Contains(WO.Name)))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reports each handled object over UDP whether or not it is tracked. It then tracks the
        /// object if its name is in Combo1's data, and otherwise if the name is in any active name
        /// group. Tracking adds a Listbox1 row, prints a chat line, creates an arrow when
        /// ShowArrows is on, and stores the entry unless its id is already a key.
        /// </summary>
        private void WorldFilter_CreateObject(object sender, CreateObjectEventArgs e)
        {
            try
            {
                WorldObject WO = e.New;

                if (TrackLikeMob(WO))
                {
                    bool addMob = true;
                    //Look for Mob.. If Mob in List... track

                    string MobToTrack = WO.Name;
                    string CellID = "";
                    // Maps the object's coordinates onto the dungeon bitmap. Example: EastWest 10
                    // and NorthSouth 10 give X = 10*2.5+255 = 280 and Y = 511-(25+255) = 231.
                    // Subtracting from 511 puts larger NorthSouth values nearer the top.
                    int X = Convert.ToInt32(WO.Coordinates().EastWest * 2.5 + 255);
                    int Y = Convert.ToInt32(511 - (WO.Coordinates().NorthSouth * 2.5 + 255));
                    // Inside the bitmap, a pixel whose red channel is 0 means a cell id is sent,
                    // and any other red value leaves CellID empty. A point past the right or
                    // bottom edge also sends the cell id.
                    if ((Y < DungeonIMG.Height) & (X < DungeonIMG.Width))
                    {
                        Display(X.ToString() + " " + Y.ToString() + " " + DungeonIMG.GetPixel(X, Y).Name, true);
                        Color MyColor = DungeonIMG.GetPixel(X, Y);
                        if (MyColor.R == 0)
                        {
                            //Mob not in dungeon map. override with cellid for overworld maps
                            CellID = Convert.ToString((Host.Actions.Landcell & 0xFFFF0000) / 65536, 16);
                        }
                    }
                    else
                    {
                        // Keeps the upper 16 bits of the player's own landcell, not the object's,
                        // as lowercase hex. Example: 0x7D640013 masks to 0x7D640000, which divided
                        // by 65536 is 0x7D64 and is written as 7d64.
                        CellID = Convert.ToString((Host.Actions.Landcell & 0xFFFF0000) / 65536, 16);
                    }
                    // Pipe-separated record of name, north-south, east-west and cell id. The
                    // format's three sections cover positive, negative and zero, so 5.5 gives
                    // 5.50, -3.25 gives -3.25 and 0 gives 0.0. Example record:
                    // Skeleton|5.50|-3.25|7d64.
                    string CoordString = MobToTrack + "|" + WO.Coordinates().NorthSouth.ToString("##0.00;-##0.00;0.0") + "|" + WO.Coordinates().EastWest.ToString("##0.00;-##0.00;0.0") + "|" + CellID;
                    // Unless contributions are anonymous, the server's short code from
                    // GetServerAbbr and the character name are appended as two more fields.
                    if (!Anonymous)
                    {
                        CoordString = CoordString + "|" + GetServerAbbr() + "|" + Core.CharacterFilter.Name;
                    }

                    // ASCII encoding replaces any character outside that range with a question
                    // mark.
                    Byte[] sendbytes = Encoding.ASCII.GetBytes(CoordString);
                    if (UDPServer != null)
                    {
                        // If the send throws, the catch below logs it and this object is not
                        // tracked, because tracking comes after the send.
                        UDPServer.Send(sendbytes, sendbytes.Length);
                    }
                    sendbytes = null;
                    CoordString = null;

                    // Combo1 stores each name as both text and data. This loop compares against
                    // the data, case-sensitively, and stops at the first match.
                    for (int l = 0; l < Combo1.Count; l++)
                    {
                        if (MobToTrack == Combo1.Data[l].ToString())
                        {
                            // The display string uses N/S and E/W suffixes and drops the sign, so
                            // NorthSouth -3.25 shows as 3.25S.
                            string TMP = WO.Name + " (" + WO.Coordinates().NorthSouth.ToString("##0.00N;##0.00S;0.0") + " " + WO.Coordinates().EastWest.ToString("##0.00E;##0.00W;0.0") + ")";
                            ListRow MyRow = Listbox1.Add();
                            MyRow[0][0] = TMP;

                            Display(TMP, false);

                            TrackedObject o = new TrackedObject();
                            if (ShowArrows)
                            {
                                o.objD3D = Core.D3DService.PointToObject(WO.Id, ArrowColor);
                            }
                            o.objWorld = WO;
                            o.TimeStamp = DateTime.Now;

                            // An id that is already tracked keeps its original entry and
                            // timestamp, while the row added above stays until the next tick
                            // rebuilds Listbox1.
                            if (!TrackedList.ContainsKey(WO.Id))
                            {
                                TrackedList.Add(WO.Id, o);
                            }

                            TMP = null;
                            addMob = false;
                            break;
                        }
                    }

                    // Groups are searched only when the name was not in Combo1. The check at the
                    // top of the outer loop stops after the first matching group, so a mob that
                    // belongs to several active groups is tracked once.
                    if (addMob)
                    {
                        foreach (string Keys in ActiveMobGroups)
                        {
                            if (addMob == false)
                            {
                                break;
                            }

                            // An active group name with no matching NameGroup makes this indexer
                            // throw KeyNotFoundException, which the catch logs.
                            foreach (string mName in MobGroups[Keys])
                            {
                                if (MobToTrack == mName)
                                {
                                    string TMP = WO.Name + " (" + WO.Coordinates().NorthSouth.ToString("##0.00N;##0.00S;0.0") + " " + WO.Coordinates().EastWest.ToString("##0.00E;##0.00W;0.0") + ")";
                                    ListRow MyRow = Listbox1.Add();
                                    MyRow[0][0] = TMP;

                                    Display(TMP, false);

                                    TrackedObject o = new TrackedObject();
                                    if (ShowArrows)
                                    {
                                        o.objD3D = Core.D3DService.PointToObject(WO.Id, ArrowColor);
                                    }
                                    o.objWorld = WO;
                                    o.TimeStamp = DateTime.Now;

                                    if (!TrackedList.ContainsKey(WO.Id))
                                    {
                                        TrackedList.Add(WO.Id, o);
                                    }

                                    TMP = null;
                                    addMob = false;
                                    break;
                                }
                            }
                        }
                    }
                    MobToTrack = null;
                }
            }
            catch (Exception ex) { errorLogging.LogError(errorLogFile, ex); }
        }

        /// <summary>
        /// Server names are compared upper-cased, so case does not matter. Each listed server maps
        /// to a two-letter code, and any other name maps to NA.
        /// </summary>
        private string GetServerAbbr()
        {
            switch (Core.CharacterFilter.Server.ToUpper())
            {
                case "MORNINGTHAW": return "MT";
                case "HARVESTGAIN": return "HG";
                case "FROSTFELL": return "FF";
                case "THISTLEDOWN": return "TD";
                case "VERDANTINE": return "VT";
                case "LEAFCULL": return "LC";
                case "SOLCLAIM": return "SC";
                case "WINTERSEBB": return "WE";
                case "DARKTIDE": return "DT";
                default: return "NA";
            }
        }
        private void destroyWorldFilter()
        {
            Core.WorldFilter.CreateObject -= new EventHandler<CreateObjectEventArgs>(WorldFilter_CreateObject);
        }

        /// <summary>
        /// Starts an asynchronous download of the spawn map image for the selected Combo2 entry.
        /// MyPB_LoadCompleted then makes its background transparent and rebuilds the hud. A
        /// negative index, as when nothing is selected, is ignored.
        /// </summary>
        [ControlEvent("Combo2", "Change")]
        void onChange(object sender, IndexChangeEventArgs args)
        {

            try
            {
                if (args.Index >= 0)
                {
                    MyPB.LoadAsync("http://mobtracker.example/Maps/" + Combo2.Text[args.Index] + ".png");
                }

            }
            catch (Exception ex) { errorLogging.LogError(errorLogFile, ex); }
        }
        /// <summary>
        /// Clears every tracked mob at once and hides the arrows first, so none outlive their
        /// entries. Otherwise the timer drops entries only by distance or age.
        /// </summary>
        [ControlEvent("TestButton", "Click")]
        void onClick(object sender, ControlEventArgs args)
        {
            try
            {
                foreach (TrackedObject o in TrackedList.Values)
                {
                    if (o.objD3D != null)
                    {
                        o.objD3D.Visible = false;
                    }
                }
                TrackedList.Clear();
                Listbox1.Clear();
                Display("List Cleared.", false);
            }
            catch (Exception ex) { errorLogging.LogError(errorLogFile, ex); }
        }
        /// <summary>
        /// The duplicate check compares display text exactly, so names that differ only in case are
        /// both added. The new name becomes the selected item, and the settings file is rewritten
        /// at once.
        /// </summary>
        [ControlEvent("btnAdd", "Click")]
        void onbtnAddClick(object sender, ControlEventArgs args)
        {
            try
            {
                if (TestEdit.Text.Length > 0)
                {
                    bool goodToAdd = true;
                    for (int i = 0; i < Combo1.Count; i++)
                    {
                        if (Combo1.Text[i] == TestEdit.Text)
                        {
                            Display(TestEdit.Text + " already in list.", false);
                            goodToAdd = false;
                            break;
                        }
                    }
                    if (goodToAdd)
                    {
                        Combo1.Add(TestEdit.Text, TestEdit.Text);
                        Combo1.Selected = (Combo1.Count - 1);
                        Display(TestEdit.Text + " added to list.", false);
                        SaveMobList();
                    }
                }
                else
                {
                    Display("There is no text in the edit box.", false);
                }
            }
            catch (Exception ex) { errorLogging.LogError(errorLogFile, ex); }
        }
        /// <summary>
        /// Removes the selected name, selects the first remaining one, and saves. Mobs already
        /// tracked under that name stay tracked until the timer drops them.
        /// </summary>
        [ControlEvent("btnRemove", "Click")]
        void onbtnRemoveClick(object sender, ControlEventArgs args)
        {
            try
            {
                if (Combo1.Selected >= 0)
                {
                    Display(Combo1.Data[Combo1.Selected].ToString() + " removed from list.", false);
                    Combo1.Remove(Combo1.Selected);
                    if (Combo1.Count > 0)
                    {
                        Combo1.Selected = 0;
                    }
                    SaveMobList();
                }
                else
                {
                    Display("There is nothing to remove.", false);
                }
            }
            catch (Exception ex) { errorLogging.LogError(errorLogFile, ex); }
        }

        /// <summary>
        /// Builds or destroys the hud immediately. The save is skipped while LoadMobList runs, so a
        /// Change raised when it sets Checked does not rewrite the file in the middle of a load.
        /// </summary>
        [ControlEvent("CheckBox1", "Change")]
        void onCheckBox1Change(object sender, CheckBoxChangeEventArgs args)
        {
            try
            {
                if (CheckBox1.Checked)
                {
                    ShowMap = true;
                    BuildHUD();
                }
                else
                {
                    ShowMap = false;
                    DestroyHUD();
                }
                if (!LoadingMobList)
                {
                    SaveMobList();
                }
                Display("ShowMap set/saved", true);
            }
            catch (Exception ex) { errorLogging.LogError(errorLogFile, ex); }
        }

        /// <summary>
        /// The same load guard applies here. The new value is read only when a mob is first
        /// tracked.
        /// </summary>
        [ControlEvent("cbShowArrows", "Change")]
        void oncbShowArrowsChange(object sender, CheckBoxChangeEventArgs args)
        {
            try
            {
                if (cbShowArrows.Checked)
                {
                    ShowArrows = true;
                }
                else
                {
                    ShowArrows = false;
                }
                if (!LoadingMobList)
                {
                    SaveMobList();
                }
                Display("ShowArrows set/saved", true);
            }
            catch (Exception ex) { errorLogging.LogError(errorLogFile, ex); }
        }
        /// <summary>
        /// Maps the clicked row to the entry at the same position in TrackedList's enumeration
        /// order and selects it in game, which matches the rows as BuildTrackedList wrote them.
        /// Clicks in other columns are ignored.
        /// </summary>
        [ControlEvent("Listbox1", "Selected")]
        void onListbox1Selected(object sender, ListSelectEventArgs args)
        {
            try
            {
                Display("Listbox selected event " + args.Column.ToString() + "," + args.Row.ToString(), true);
                if (args.Column == 0)
                {
                    ListRow MyRow = Listbox1[args.Row];
                    int i = 0;
                    foreach (TrackedObject o in TrackedList.Values)
                    {
                        if (i == args.Row)
                        {
                            Host.Actions.SelectItem(o.objWorld.Id);
                            break;
                        }
                        i++;
                    }
                    string TMP = MyRow[0][0].ToString();
                    Display("Selected " + TMP, false);
                    MyRow = null;
                }
            }
            catch (Exception ex) { errorLogging.LogError(errorLogFile, ex); }
        }

        /// <summary>
        /// Column 0 is the check column, and its value is compared as text with "True"; column 1
        /// holds the group name. Checking adds the name to ActiveMobGroups and unchecking removes
        /// it, never leaving a duplicate, and then the settings are saved. Tracking changes only
        /// for objects created afterwards.
        /// </summary>
        [ControlEvent("Listbox2", "Selected")]
        void onListbox2Selected(object sender, ListSelectEventArgs args)
        {
            try
            {
                Display("Listbox selected event " + args.Column.ToString() + "," + args.Row.ToString(), true);
                if (args.Column == 0)
                {
                    ListRow MyRow = Listbox2[args.Row];
                    string MobGroupName = MyRow[1][0].ToString();

                    if (MyRow[0][0].ToString() == "True")
                    {

                        if (!ActiveMobGroups.Contains(MobGroupName))
                        {
                            ActiveMobGroups.Add(MobGroupName);                            
                        }
                    }
                    else
                    {
                        if (ActiveMobGroups.Contains(MobGroupName))
                        {
                            ActiveMobGroups.Remove(MobGroupName);
                        }
                    }
                    SaveMobList();
                    MobGroupName = null;
                    MyRow = null;
                }
            }
            catch (Exception ex) { errorLogging.LogError(errorLogFile, ex); }
        }

        /// <summary>
        /// Writes the whole settings document and replaces the file. PluginSettings holds
        /// MobNames/Name, ActiveMobGroups/GroupName, one NameGroup per group with a Name attribute,
        /// LogServer with Name and Port, then the flags and hud values. LoadMobList queries the
        /// same paths, so renaming an element here needs the matching change there.
        /// </summary>
        private void SaveMobList()
        {
            try
            {
                Display("Saving to:" + SettingsFileSpec, true);
                XmlTextWriter XMLFileHandle = new XmlTextWriter(SettingsFileSpec, Encoding.UTF8);
                XMLFileHandle.WriteStartDocument();
                XMLFileHandle.WriteStartElement("PluginSettings");
                XMLFileHandle.WriteStartElement("MobNames");

                for (int i = 0; i < Combo1.Count; i++)
                {
                    XMLFileHandle.WriteStartElement("Name");
                    XMLFileHandle.WriteString(Combo1.Data[i].ToString());
                    XMLFileHandle.WriteEndElement();
                }
                XMLFileHandle.WriteEndElement();

                XMLFileHandle.WriteStartElement("ActiveMobGroups");
                foreach (string a in ActiveMobGroups)
                {
                    XMLFileHandle.WriteStartElement("GroupName");

                    XMLFileHandle.WriteString(a);
                    XMLFileHandle.WriteEndElement();
                }
                XMLFileHandle.WriteEndElement();

                // Groups are written as siblings directly under PluginSettings, with no wrapper
                // element, to match LoadMobList's /PluginSettings/NameGroup query.
                foreach (string a in MobGroups.Keys)
                {
                    XMLFileHandle.WriteStartElement("NameGroup");
                    XMLFileHandle.WriteStartAttribute("Name");
                    XMLFileHandle.WriteString(a);
                    XMLFileHandle.WriteEndAttribute();

                    foreach (string b in MobGroups[a])
                    {
                        XMLFileHandle.WriteStartElement("Name");
                        XMLFileHandle.WriteString(b);
                        XMLFileHandle.WriteEndElement();
                    }
                    XMLFileHandle.WriteEndElement();
                }

                // The log server is written back even when it came from the downloaded list, so
                // later loads can still find it in this file once that list has been consumed.
                XMLFileHandle.WriteStartElement("LogServer");
                XMLFileHandle.WriteStartElement("Name");
                XMLFileHandle.WriteString(ServerName);
                XMLFileHandle.WriteEndElement();
                XMLFileHandle.WriteStartElement("Port");
                XMLFileHandle.WriteString(ServerPort.ToString());
                XMLFileHandle.WriteEndElement();
                XMLFileHandle.WriteEndElement();

                XMLFileHandle.WriteStartElement("Anonymous");
                XMLFileHandle.WriteString(Convert.ToString(Anonymous));
                XMLFileHandle.WriteEndElement();

                XMLFileHandle.WriteStartElement("ArrowColor");
                // Hex with no prefix. A negative colour is written as its eight-digit two's
                // complement, which Convert.ToInt32 with base 16 reads back as the same int.
                XMLFileHandle.WriteString(Convert.ToString(ArrowColor,16));
                XMLFileHandle.WriteEndElement();

                XMLFileHandle.WriteStartElement("ShowArrows");
                XMLFileHandle.WriteString(Convert.ToString(ShowArrows));
                XMLFileHandle.WriteEndElement();

                XMLFileHandle.WriteStartElement("MaxDistance");
                XMLFileHandle.WriteString(Convert.ToString(MaxDistance));
                XMLFileHandle.WriteEndElement();

                XMLFileHandle.WriteStartElement("MobMaxTime");
                // Stored as whole minutes. Convert.ToInt32 rounds the double, so the default 30
                // minutes is written as 30.
                XMLFileHandle.WriteString(Convert.ToInt32(MobMaxTime.TotalMinutes).ToString());
                XMLFileHandle.WriteEndElement();

                XMLFileHandle.WriteStartElement("ShowMap");
                XMLFileHandle.WriteString(Convert.ToString(ShowMap));
                XMLFileHandle.WriteEndElement();

                XMLFileHandle.WriteStartElement("MapHUDAlpha");
                // Written in hex, so the default 192 becomes c0. LoadMobList parses it with base
                // 16.
                XMLFileHandle.WriteString(Convert.ToString(MapHUDAlpha, 16));
                XMLFileHandle.WriteEndElement();

                XMLFileHandle.WriteStartElement("MapHUDTop");
                XMLFileHandle.WriteString(Convert.ToString(MapHUDTop));
                XMLFileHandle.WriteEndElement();

                XMLFileHandle.WriteStartElement("MapHUDLeft");
                XMLFileHandle.WriteString(Convert.ToString(MapHUDLeft));
                XMLFileHandle.WriteEndElement();

                XMLFileHandle.WriteStartElement("MapHUDWidth");
                XMLFileHandle.WriteString(Convert.ToString(MapHUDWidth));
                XMLFileHandle.WriteEndElement();

                XMLFileHandle.WriteStartElement("MapHUDHeight");
                XMLFileHandle.WriteString(Convert.ToString(MapHUDHeight));
                XMLFileHandle.WriteEndElement();

                XMLFileHandle.WriteEndElement();
                XMLFileHandle.WriteEndDocument();
                XMLFileHandle.Close();
                XMLFileHandle = null;
            }
            catch (Exception ex) { errorLogging.LogError(errorLogFile, ex); }
        }

        /// <summary>
        /// Names to handle as if they were monsters. Only the downloaded list's TrackLikeMobList
        /// node fills this collection, and it is not saved.
        /// </summary>
        StringCollection TrackLikeMobList;

        /// <summary>
        /// Refills Combo1, ActiveMobGroups, Listbox2 and MobGroups from the settings file, once it
        /// has been read.
        /// </summary>
        private void LoadMobList()
        {
            try
            {
                // Set first and cleared after the catch, so save suppression is turned back off
                // even when the load fails.
                LoadingMobList = true;
                Display("Loading From:" + SettingsFileSpec, true);

                // This local shadows the field, so this.xmlDoc below is the downloaded spawn map
                // list, not the settings file. A missing or malformed file throws here, before any
                // list has been cleared.
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(SettingsFileSpec);
                // A later login in the same session reads the file again into emptied lists.
                Combo1.Clear();
                ActiveMobGroups.Clear();
                Listbox2.Clear();
                MobGroups.Clear();

                XmlNodeList MobNames = xmlDoc.SelectNodes("/PluginSettings/MobNames/Name");
                if (MobNames != null)
                {
                    foreach (XmlNode MobName in MobNames)
                    {
                        Combo1.Add(MobName.InnerText, MobName.InnerText);
                    }
                    // Selecting the first name gives btnRemove a target.
                    Combo1.Selected = 0;
                }

                XmlNodeList MobGroup = xmlDoc.SelectNodes("/PluginSettings/ActiveMobGroups/GroupName");
                if (MobGroup != null)
                {
                    foreach (XmlNode MobGroupName in MobGroup)
                    {
                        ActiveMobGroups.Add(MobGroupName.InnerText);
                    }
                }

                // Each group becomes a Listbox2 row with its name in column 1, and column 0 is
                // checked when the name was saved as active. The texts of its child elements
                // become the group's mob names.
                MobGroup = xmlDoc.SelectNodes("/PluginSettings/NameGroup");
                if (MobGroup != null)
                {
                    foreach (XmlNode MobGroupName in MobGroup)
                    {
                        ListRow MyRow = Listbox2.Add();
                        // A NameGroup without a Name attribute throws here, and the catch then
                        // skips the rest of the load.
                        string NameGroupName = MobGroupName.Attributes["Name"].InnerText;
                        MyRow[1][0] = NameGroupName;

                        if (ActiveMobGroups.Contains(NameGroupName))
                        {
                            Display(MyRow[1].GetType().ToString(), true);
                            MyRow[0][0] = true;
                            Display(MyRow[0].GetType().ToString(), true);
                        }
                        StringCollection MyNames = new StringCollection();
                        XmlNodeList MobTypes = MobGroupName.ChildNodes;
                        foreach (XmlNode MobType in MobTypes)
                        {
                            MyNames.Add(MobType.InnerText);
                        }
                        // Add throws on a duplicate group name, which also ends the load in the
                        // catch.
                        MobGroups.Add(NameGroupName, MyNames);
                    }
                }
                MobGroup = null;
                XmlNode TMPNode = null;
                // While the downloaded list is still held and has content, the log server and
                // TrackLikeMobList come from its /MobNames paths; otherwise the log server comes
                // from the settings file. A missing node in either source throws on InnerText, and
                // the catch then skips every later setting, including creation of the UDP clients.
                if (this.xmlDoc != null && this.xmlDoc.HasChildNodes)
                {
                    TMPNode = this.xmlDoc.SelectSingleNode("/MobNames/LogServer/Name");
                    ServerName = TMPNode.InnerText;
                    
                    TMPNode = this.xmlDoc.SelectSingleNode("/MobNames/LogServer/Port");
                    ServerPort = Convert.ToInt32(TMPNode.InnerText);

                    TMPNode = this.xmlDoc.SelectSingleNode("/MobNames/TrackLikeMobList");
                    XmlNodeList TrackLikeNames = TMPNode.ChildNodes;
                    foreach (XmlNode TrackLikeMob in TrackLikeNames)
                    {
                        TrackLikeMobList.Add(TrackLikeMob.InnerText);
                    }
                }
                else
                {
                    TMPNode = xmlDoc.SelectSingleNode("/PluginSettings/LogServer/Name");
                    ServerName = TMPNode.InnerText;

                    TMPNode = xmlDoc.SelectSingleNode("/PluginSettings/LogServer/Port");
                    ServerPort = Convert.ToInt32(TMPNode.InnerText);
                }
                
                // From here on, each setting keeps its current value when its element is absent.
                TMPNode = xmlDoc.SelectSingleNode("/PluginSettings/Anonymous");
                if (TMPNode != null)
                {
                    Anonymous = Convert.ToBoolean(TMPNode.InnerText);
                }

                Display("Sending mob spawn data to " + ServerName + ":" + ServerPort.ToString(), false);


                // The constructor resolves the host and fixes the default remote endpoint, which
                // lets the two-argument Send work later. A later login closes the earlier clients.
                if (UDPServer != null) { UDPServer.Close(); }
                if (UDPRareServer != null) { UDPRareServer.Close(); }
                // Both clients use ServerName, so rare reports differ from sightings only by port.
                UDPServer = new UdpClient(ServerName, ServerPort);
                UDPRareServer = new UdpClient(ServerName, RareServerPort);

                if (Anonymous)
                {
                    Display("Your mobdata contributions are anonymous.", false);
                }
                else
                {
                    Display("Your mobdata contributions are tracked.", false);
                }

                TMPNode = xmlDoc.SelectSingleNode("/PluginSettings/ArrowColor");
                if (TMPNode != null)
                {
                    // Parsed with base 16 to match SaveMobList.
                    ArrowColor = Convert.ToInt32(TMPNode.InnerText, 16);
                }
                TMPNode = xmlDoc.SelectSingleNode("/PluginSettings/ShowArrows");
                if (TMPNode != null)
                {
                    ShowArrows = Convert.ToBoolean(TMPNode.InnerText);
                    cbShowArrows.Checked = ShowArrows;
                }
                TMPNode = xmlDoc.SelectSingleNode("/PluginSettings/MaxDistance");
                if (TMPNode != null)
                {
                    MaxDistance = Convert.ToInt32(TMPNode.InnerText);
                }
                TMPNode = xmlDoc.SelectSingleNode("/PluginSettings/MobMaxTime");
                if (TMPNode != null)
                {
                    // Whole minutes, so a stored 45 gives a 45-minute limit.
                    MobMaxTime = TimeSpan.FromMinutes(Convert.ToInt32(TMPNode.InnerText));
                }
                TMPNode = xmlDoc.SelectSingleNode("/PluginSettings/ShowMap");

                if (TMPNode != null)
                {
                    ShowMap = Convert.ToBoolean(TMPNode.InnerText);
                    // Setting the checkbox keeps the view in step with ShowMap. The hud itself is
                    // built at LoginComplete.
                    CheckBox1.Checked = ShowMap;
                }
                TMPNode = xmlDoc.SelectSingleNode("/PluginSettings/MapHUDAlpha");

                if (TMPNode != null)
                {
                    MapHUDAlpha = Convert.ToInt32(TMPNode.InnerText, 16);
                }
                TMPNode = xmlDoc.SelectSingleNode("/PluginSettings/MapHUDTop");
                if (TMPNode != null)
                {
                    MapHUDTop = Convert.ToInt32(TMPNode.InnerText, 10);
                }

                TMPNode = xmlDoc.SelectSingleNode("/PluginSettings/MapHUDLeft");
                if (TMPNode != null)
                {
                    MapHUDLeft = Convert.ToInt32(TMPNode.InnerText, 10);
                }

                TMPNode = xmlDoc.SelectSingleNode("/PluginSettings/MapHUDWidth");
                if (TMPNode != null)
                {
                    MapHUDWidth = Convert.ToInt32(TMPNode.InnerText, 10);
                }

                TMPNode = xmlDoc.SelectSingleNode("/PluginSettings/MapHUDHeight");
                if (TMPNode != null)
                {
                    MapHUDHeight = Convert.ToInt32(TMPNode.InnerText, 10);
                }
                TMPNode = null;
            }
            catch (Exception ex) { errorLogging.LogError(errorLogFile, ex); }
            LoadingMobList = false;
        }

        /// <summary>
        /// Rewrites Listbox1 from TrackedList in enumeration order, which is the order that
        /// onListbox1Selected and the hotkeys assume.
        /// </summary>
        private void BuildTrackedList()
        {
            Listbox1.Clear();
            if (TrackedList.Count > 0)
            {
                foreach (TrackedObject o in TrackedList.Values)
                {
                    string TMP = o.objWorld.Name + " (" + o.objWorld.Coordinates().NorthSouth.ToString("##0.00N;##0.00S;0.0") + " " + o.objWorld.Coordinates().EastWest.ToString("##0.00E;##0.00W;0.0") + ")";
                    ListRow MyRow = Listbox1.Add();
                    MyRow[0][0] = TMP;
                }
            }
        }

        /// <summary>
        /// MyPB downloads the spawn map overlay, and MyIMG is the embedded base map. DungeonIMG is
        /// the embedded bitmap whose pixels WorldFilter_CreateObject tests when it decides whether
        /// to send a cell id.
        /// </summary>
        PictureBox MyPB;
        Image MyIMG;
        Bitmap DungeonIMG;
        /// <summary>
        /// Creates the hud only when ShowMap is on and no usable hud exists. It draws the base map
        /// across the whole area first, then any downloaded overlay on top. EndRender sits in
        /// finally, so a failed draw still ends rendering. Size, position and alpha changes take
        /// effect only through a DestroyHUD before this call.
        /// </summary>
        private void BuildHUD()
        {
            try
            {
                if (ShowMap)
                {
                    if (mHud == null || mHud.Lost)
                    {
                        mHud = Host.Render.CreateHud(new Rectangle(MapHUDLeft,MapHUDTop,MapHUDWidth,MapHUDHeight));
                        mHud.Alpha = MapHUDAlpha;
                        mHud.BeginRender();
                        try
                        {
                            if (MyIMG != null)
                            {
                                mHud.DrawImage(MyIMG, new Rectangle(0, 0, MapHUDWidth, MapHUDHeight));
                            }
                            if (MyPB.Image != null)
                            {
                                mHud.DrawImage(MyPB.Image, new Rectangle(0, 0, MapHUDWidth, MapHUDHeight), 0);
                            }
                        }
                        finally
                        {
                            mHud.EndRender();
                        }
                        mHud.Enabled = true;
                        Display("HUD create complete", true);

                    }
                }
            }
            catch (Exception ex) { errorLogging.LogError(errorLogFile, ex); }
        }

        /// <summary>
        /// Disposes the hud and forgets it, so the next BuildHUD creates a fresh one.
        /// </summary>
        private void DestroyHUD()
        {
            try
            {
                if (mHud != null)
                {
                    mHud.Dispose();
                    mHud = null;
                    Display("HUD destroy complete", true);
                }
            }
            catch (Exception ex) { errorLogging.LogError(errorLogFile, ex); }
        }

        /// <summary>
        /// ChatBoxMessage feeds the rare reports, and CommandLineText handles the /MOB commands the
        /// user types.
        /// </summary>
        private void initChatEvents()
        {

            Core.ChatBoxMessage += new EventHandler<ChatTextInterceptEventArgs>(Core_ChatBoxMessage);
            Core.CommandLineText +=new EventHandler<ChatParserInterceptEventArgs>(Core_CommandLineText);

        }

        /// <summary>
        /// Handles text that starts with /MOB and a space, in any case. Eat keeps the line from
        /// reaching the game. The text is split on spaces, commas and tabs, so CL[1] is the command
        /// and later items are its arguments. Doubled separators yield empty items, so "/mob  map"
        /// has an empty command and gets the unknown-command message.
        /// </summary>
        private void Core_CommandLineText(object sender, ChatParserInterceptEventArgs e)
        {
            try
            {
                if (e.Text.ToUpper().StartsWith("/MOB "))
                {
                    e.Eat = true;
                    char[] splitter = { ' ', ',', '\t' };
                    string[] CL = e.Text.Split(splitter);
                    if (CL.Length > 1)
                    {
                        // Upper-casing makes commands case-insensitive, while arguments in CL[2]
                        // onward keep their case.
                        string Cmd = CL[1].ToUpper();
                        Display("Mob command:" + e.Text, true);
                        switch (Cmd)
                        {
                            case "HELP":
                                {
                                    ShowHelpMenu();
                                    break;
                                }
                            // Sets only ShowMap and the checkbox. The hud appears when the next
                            // timer tick calls BuildHUD, unless something builds it sooner.
                            case "MAP":
                                {
                                    Display("Turning map ON.", false);
                                    if (!CheckBox1.Checked)
                                    {
                                        CheckBox1.Checked = true;
                                    }
                                    ShowMap = true;
                                    SaveMobList();
                                    break;
                                }
                            case "NOMAP":
                                {
                                    Display("Turning map OFF.", false);
                                    if (CheckBox1.Checked)
                                    {
                                        CheckBox1.Checked = false;
                                    }
                                    ShowMap = false;
                                    SaveMobList();
                                    break;
                                }
                            // Several spellings lead to the same action.
                            case "SHOWARROWS":
                            case "SHOWARROW":
                            case "SHOW":
                            case "ARROWSON":
                            case "ARROWON":
                                {
                                    Display("Turning arrows ON. Will affect new detections only.", false);
                                    ShowArrows = true;
                                    SaveMobList();
                                    break;
                                }
                            case "NOARROWS":
                            case "NOARROW":
                            case "HIDEARROWS":
                            case "HIDEARROW":
                            case "ARROWSOFF":
                            case "ARROWOFF":
                            case "HIDE":
                                {
                                    Display("Turning arrows OFF. Will affect new detections only.", false);
                                    ShowArrows = false;
                                    SaveMobList();
                                    break;
                                }
                            case "ANON":
                                {
                                    Display("Your contributions are now anonymous.", false);
                                    Anonymous = true;
                                    SaveMobList();
                                    break;
                                }
                            case "NOANON":
                                {
                                    Display("Your contributions are now recorded.", false);
                                    Anonymous = false;
                                    SaveMobList();
                                    break;
                                }
                            // Debug mode is not saved, and it lasts until NODEBUG or until the
                            // plugin is loaded again.
                            case "DEBUG":
                                {
                                    Display("DEBUG ON.", false);
                                    DebugMode = true;
                                    break;
                                }
                            case "NODEBUG":
                                {
                                    Display("DEBUG OFF.", false);
                                    DebugMode = false;
                                    break;
                                }
                            // Lists every known group in chat, then the active ones.
                            case "GROUPLIST":
                                {
                                    foreach (string Keys in MobGroups.Keys)
                                    {
                                        Display(Keys, false);
                                    }
                                    Display("ActiveList:", false);
                                    foreach (string Keys in ActiveMobGroups)
                                    {
                                        Display(Keys, false);
                                    }
                                    break;
                                }
                            // The colour, alpha and position handlers receive the whole split
                            // array and read their arguments from CL[2] onward.
                            case "ARROWCOLOR":
                                {
                                    SetArrowColor(CL);
                                    break;
                                }
                            case "ARROWALPHA":
                                {
                                    SetArrowAlpha(CL);
                                    break;
                                }
                            case "MAPPOS":
                                {
                                    SetMapPos(CL);
                                    break;
                                }
                            case "MAPALPHA":
                                {
                                    SetMapAlpha(CL);
                                    break;
                                }
                            case "LARGEMAP":
                                {
                                    SetLargeMap();
                                    break;
                                }
                            case "SMALLMAP":
                                {
                                    SetSmallMap();
                                    break;
                                }
                            // These lines use debug output, so nothing shows unless DEBUG is on.
                            case "DUMPINTERNAL":
                                {
                                    Display("Settings File Location:" + SettingsFileSpec, true);
                                    Display("Plugin Location:" + PluginPath, true);
                                    Display("Error Log Location:" + errorLogFile, true);
                                    break;
                                }
                            default:
                                {
                                    Display("Unknown MOB command. Type /MOB HELP for a menu of commands.", false);
                                    break;
                                }
                        }
                    }
                }
            }
            catch (Exception ex) { errorLogging.LogError(errorLogFile, ex); }
        }

        /// <summary>
        /// Halves both hud dimensions and rebuilds. The hud reappears only while ShowMap is on, but
        /// the size is saved either way.
        /// </summary>
        private void SetSmallMap()
        {
            try
            {
                MapHUDWidth = 255;
                MapHUDHeight = 255;
                DestroyHUD();
                BuildHUD();
                Display("Map set to small size.", false);
                SaveMobList();
            }
            catch
            {
                Display("Unable to set mapsize.", false);
            }
        }

        /// <summary>
        /// Restores the 510 by 510 size, which is also the fields' default.
        /// </summary>
        private void SetLargeMap()
        {
            try
            {
                MapHUDWidth = 510;
                MapHUDHeight = 510;
                DestroyHUD();
                BuildHUD();
                Display("Map set to maximum size.", false);
                SaveMobList();
            }
            catch
            {
                Display("Unable to set mapsize.", false);
            }
        }

        /// <summary>
        /// CL[2] is the percentage; without that argument the method does nothing.
        /// </summary>
        private void SetMapAlpha(string[] CL)
        {
            try
            {
                if (CL.Length > 2)
                {
                    // Converts a percent to 0-255. 50 gives 127.49999999999999 in doubles, which
                    // Convert.ToByte rounds to 127; 100 gives 255. Values above 100 or below 0
                    // overflow the byte and land in the catch.
                    byte Alpha = Convert.ToByte(Convert.ToDouble(CL[2]) * 2.55);
                    // The hud takes alpha only when it is created, so it is destroyed and rebuilt
                    // here.
                    MapHUDAlpha = Alpha;
                    DestroyHUD();
                    BuildHUD();
                    Display("Map alpha set to:" + Alpha.ToString(), false);
                    SaveMobList();
                }
            }
            catch
            {
                Display("Unable to set alpha. Alpha ranges from 0-100(in percent). EXAMPLE USAGE: /MOB MAPALPHA 50", false);

            }
        }

        /// <summary>
        /// Needs X and Y in CL[2] and CL[3]. Negative values are ignored silently, and non-numeric
        /// ones throw into the inner catch, which prints the position usage.
        /// </summary>
        private void SetMapPos(string[] CL)
        {
            try
            {
                try
                {
                    if (CL.Length > 3)
                    {
                        int X = Convert.ToInt32(CL[2]);
                        int Y = Convert.ToInt32(CL[3]);
                        if ((X >= 0) & (Y >= 0))
                        {
                            MapHUDLeft = X;
                            MapHUDTop = Y;
                            DestroyHUD();
                            BuildHUD();
                            Display("Map position set to: X=" + X.ToString() + " Y=" + Y.ToString(), false);
                            SaveMobList();
                        }
                    }
                }
                catch
                {
                    Display("Unable to set position. EXAMPLE USAGE: /MOB MAPPOS 60 40", false);
                }
            }
            catch
            {
                Display("Unable to set color. Alpha ranges from 0-100(in percent). EXAMPLE USAGE: /MOB ARROWALPHA 50", false);

            }
        }

        /// <summary>
        /// Affects only arrows created after the change, since existing arrows keep the colour they
        /// were made with.
        /// </summary>
        private void SetArrowAlpha(string[] CL)
        {
            try
            {
                if (CL.Length > 2)
                {
                    // Uses the same percent scaling as SetMapAlpha, so 50 becomes 127.
                    byte Alpha = Convert.ToByte(Convert.ToDouble(CL[2]) * 2.55);
                    // Clears the alpha byte and keeps red, green and blue.
                    ArrowColor &= (0x00FFFFFF);
                    // The byte widens to int before shifting, and an alpha of 128 or more sets the
                    // sign bit. So 0x90A0A0A0 at 50 percent becomes 0x7FA0A0A0.
                    ArrowColor |= (Alpha << 24);
                    Display("Arrow alpha set to:" + Alpha.ToString(), false);
                    SaveMobList();
                }
            }
            catch
            {
                Display("Unable to set color. Alpha ranges from 0-100(in percent). EXAMPLE USAGE: /MOB ARROWALPHA 50", false);

            }
        }

        /// <summary>
        /// Keeps the current alpha byte and takes red, green and blue from the named System.Drawing
        /// colour. Example: 0x90A0A0A0 with RED, whose ARGB is 0xFFFF0000, becomes 0x90FF0000.
        /// </summary>
        private void SetArrowColor(string[] CL)
        {
            try
            {
                if (CL.Length > 2)
                {
                    // unchecked is needed because the constant 0xFF000000 does not fit in an int.
                    ArrowColor &= unchecked((int)0xFF000000);
                    ArrowColor |= (Color.FromName(CL[2]).ToArgb() & 0x00FFFFFF);
                    Display("Color set to:" + CL[2], false);
                    SaveMobList();
                }
                else
                {
                    Display("You must specify the color by name. EXAMPLE USAGE: /MOB ARROWCOLOR RED", false);
                    Display("For a list valid colors, see:http://msdn2.microsoft.com/en-us/library/system.drawing.knowncolor(VS.80).aspx", false);
                }
            }
            catch
            {
                Display("Unable to set color. EXAMPLE USAGE: /MOB ARROWCOLOR BLUE", false);

            }

        }

        private void ShowHelpMenu()
        {
            Display("/MOB HELP - Display this menu", false);
            Display("/MOB NOARROWS - Turns off the 3D arrows", false);
            Display("/MOB SHOWARROWS - Shows the ingame 3D arrows", false);
            Display("/MOB NOMAP - Turns off the ingame spawn map", false);
            Display("/MOB MAP - Shows the ingame spawn map", false);
            Display("/MOB ANON - Does not send your server & name with spawn data", false);
            Display("/MOB NOANON - Sends your server & name with spawn data", false);
            Display("/MOB ARROWCOLOR <ColorName> - Sets the arrow color", false);
            Display("/MOB ARROWALPHA <Alpha%> - Sets the arrow transparency", false);
            Display("/MOB MAPPOS <X> <Y> - Sets the position of the map hud's upper left corner", false);
            Display("/MOB MAPALPHA <Alpha%> - Sets the map hud transparency", false);
            Display("/MOB LARGEMAP Sets the map size to maximum", false);
            Display("/MOB SMALLMAP Sets the map size to half that of maximum", false);
        }

        /// <summary>
        /// Only colour-5 lines that contain the phrase after at least one character are handled.
        /// The text before the phrase is the player's name, and the text after it is the item name.
        /// Example: "Someone has discovered the Shiny Orb!" sends Server|Someone|Shiny Orb, using
        /// the full server name rather than its short code.
        /// </summary>
        private void Core_ChatBoxMessage(object sender, ChatTextInterceptEventArgs e)
        {
            if ((e.Color == 0x5) & e.Text.IndexOf(" has discovered the ") > 0)
            {
                try
                {
                    string Playername = e.Text.Substring(0, e.Text.IndexOf(" has discovered the "));

                    int Index = e.Text.IndexOf(" has discovered the ");
                    // 20 is the length of " has discovered the ", so RareNameStart is the first
                    // character of the item name.
                    int RareNameStart = Index + 20;
                    string RareItemName = e.Text.Substring(RareNameStart);
                    // Removes every exclamation mark in the item name, not only a trailing one.
                    RareItemName = RareItemName.Replace("!", "");

                    // Anonymous mode replaces any discoverer's name, not only the user's own.
                    if (Anonymous)
                    {
                        Playername = "Anonymous User";
                    }

                    string CoordString = Core.CharacterFilter.Server + "|" + Playername + "|" + RareItemName;
                    
                    Byte[] sendbytes = Encoding.ASCII.GetBytes(CoordString);
                    if (UDPRareServer != null)
                    {
                        UDPRareServer.Send(sendbytes, sendbytes.Length);
                    }
                    sendbytes = null;
                    CoordString = null;
                }
                catch (Exception ex) { errorLogging.LogError(errorLogFile, ex); }
            }
        }

        private void destroyChatEvents()
        {
            Core.ChatBoxMessage -= new EventHandler<ChatTextInterceptEventArgs>(Core_ChatBoxMessage);
            Core.CommandLineText -= new EventHandler<ChatParserInterceptEventArgs>(Core_CommandLineText);
        }

        /// <summary>
        /// Debug messages print in DebugMessageColor only while DebugMode is on and are dropped
        /// otherwise. Normal messages always print in MessageColor.
        /// </summary>
        private void Display(string Msg, bool Debug)
        {
            if (DebugMode)
            {
                if (Debug)
                {
                    Host.Actions.AddChatText(Msg, DebugMessageColor);
                    return;
                }
            }
            if (!Debug)
            {
                Host.Actions.AddChatText(Msg, MessageColor);
            }

        }

        /// <summary>
        /// Subscribes to events, creates the timer disabled, downloads the spawn map list, and
        /// creates the collections and images that later handlers use. Settings are read at Login,
        /// not here. Everything runs inside one try, so a failure partway leaves the later fields
        /// null and is only logged.
        /// </summary>
        protected override void Startup()
        {
            try
            {
                initCharStats();
                initWorldFilter();
                initChatEvents();
                initD3D();
                initNetEvents();
                TrackedList = new Dictionary<int, TrackedObject>();

                initTimer();

                Core.PluginInitComplete += new EventHandler<EventArgs>(Core_PluginInitComplete);

                xmlDoc = new XmlDocument();
                // With no resolver, DTDs and external entities that the downloaded document
                // references are not fetched.
                xmlDoc.XmlResolver = null;
                // This is a synchronous download. A failure is logged and leaves the document
                // empty, so the rest of Startup still runs and the settings file names the log
                // server.
                try { xmlDoc.Load("http://mobtracker.example/MobSpawnMapList.xml"); }
                catch (Exception ex) { errorLogging.LogError(errorLogFile, ex); }

                // Set whether or not the download succeeded; the timer clears it once the document
                // has content.
                MapListPending = true;
                MobGroups = new Dictionary<string, StringCollection>();
                ActiveMobGroups = new StringCollection();
                TrackLikeMobList = new StringCollection();
                MyPB = new PictureBox();
                MyPB.LoadCompleted += new System.ComponentModel.AsyncCompletedEventHandler(MyPB_LoadCompleted);

                // Bitmap(Type, name) reads a manifest resource in the type's namespace, so both
                // images must be embedded under these names.
                MyIMG = new Bitmap(this.GetType(), @"map.png");
                DungeonIMG = new Bitmap(this.GetType(), @"dmap.png");

                // A graphics reset can leave the hud unusable, so the handler recreates it.
                base.GraphicsReset += new EventHandler(PluginCore_GraphicsReset);

                Display("End of Startup()", true);
            }
            catch (Exception ex) { errorLogging.LogError(errorLogFile, ex); }
        }

        /// <summary>
        /// Dispose without nulling leaves mHud set, and BuildHUD recreates the hud only when mHud
        /// is null or reports Lost.
        /// </summary>
        private void PluginCore_GraphicsReset(object sender, EventArgs e)
        {
            if (mHud != null)
            {
                mHud.Dispose();
            }
            BuildHUD();
        }

        /// <summary>
        /// Makes every pixel that matches the top-left pixel's colour transparent, so the base map
        /// shows through the overlay. It then destroys and rebuilds the hud so the overlay is
        /// drawn.
        /// </summary>
        private void MyPB_LoadCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            try 
            { 
                Bitmap TMPIMG = MyPB.Image as Bitmap;
                TMPIMG.MakeTransparent(TMPIMG.GetPixel(0,0));
                DestroyHUD();
                BuildHUD();
            }
            catch (Exception ex) { errorLogging.LogError(errorLogFile, ex); }
        }

        /// <summary>
        /// Hotkey registration waits for this event rather than running in Startup.
        /// </summary>
        private void Core_PluginInitComplete(object sender, EventArgs e)
        {
            try 
            { 
                SetupDHS(); 
            }
            catch (Exception ex) { errorLogging.LogError(errorLogFile, ex); }
        }

        /// <summary>
        /// Each hotkey is added only when it is absent, so loading again does not register it
        /// twice. The handler subscription is added each time this method runs.
        /// </summary>
        private void SetupDHS()
        {
            try
            {
                #region Add plugin to DHS
                if (!Core.HotkeySystem.Exists("Next Tracked Mob"))
                {
                    Core.HotkeySystem.AddHotkey("MobTracker", "Next Tracked Mob", "Select the next mob in the tracked list.");
                }
                if (!Core.HotkeySystem.Exists("Prev Tracked Mob"))
                {
                    Core.HotkeySystem.AddHotkey("MobTracker", "Prev Tracked Mob", "Select the previous mob in the tracked list.");
                }
                Core.HotkeySystem.Hotkey += new EventHandler<HotkeyEventArgs>(HotkeySystem_Hotkey);
                #endregion
            }
            catch (Exception ex) { errorLogging.LogError(errorLogFile, ex); }
        }

        /// <summary>
        /// Cycles CurrentMobIndex through TrackedList and selects the entry at that position in
        /// enumeration order. With three entries, Next from 2 wraps to 0 and Prev from 0 wraps to
        /// 2. With one entry the index is forced to 0, and with none it resets to -1.
        /// </summary>
        private void HotkeySystem_Hotkey(object sender, HotkeyEventArgs e)
        {
            try
            {
                if ((e.Title == "Next Tracked Mob") | (e.Title == "Prev Tracked Mob"))
                {
                    if (TrackedList.Count > 0)
                    {
                        if (TrackedList.Count == 1)
                        {
                            CurrentMobIndex = 0;
                        }
                        else
                        {
                            if (e.Title == "Next Tracked Mob")
                            {
                                CurrentMobIndex++;
                                if (CurrentMobIndex >= TrackedList.Count)
                                {
                                    CurrentMobIndex = 0;
                                }
                            }
                            else
                            {
                                CurrentMobIndex--;
                                if (CurrentMobIndex < 0)
                                {
                                    CurrentMobIndex = TrackedList.Count - 1;
                                }
                            }
                        }
                        // i is decremented once per entry, and the entry that takes it below zero
                        // is selected, so index 1 selects the second entry.
                        int i = CurrentMobIndex;
                        foreach (TrackedObject o in TrackedList.Values)
                        {
                            i--;
                            if (i < 0)
                            {
                                Host.Actions.SelectItem(o.objWorld.Id);
                                break;
                            }
                        }
                    }
                    else
                    {
                        CurrentMobIndex = -1;
                        Display("No mobs are being tracked.", false);
                    }
                }
            }
            catch (Exception ex) { errorLogging.LogError(errorLogFile, ex); }
        }

        private void ShutdownDHS()
        {
            try
            {
                #region Remove plugin from DHS
                Core.HotkeySystem.Hotkey -= new EventHandler<HotkeyEventArgs>(HotkeySystem_Hotkey);
                #endregion
            }
            catch (Exception ex) { errorLogging.LogError(errorLogFile, ex); }
        }

        /// <summary>
        /// Uses two try blocks. If releasing resources fails, for example because no login ever
        /// created the UDP clients, the unsubscriptions in the second block still run.
        /// </summary>
        protected override void Shutdown()
        {
            try
            {
                MyPB = null;
                destroyTimer();
                TrackedList.Clear();
                TrackedList = null;
                UDPRareServer.Close();
                UDPRareServer = null;
                UDPServer.Close();
                UDPServer = null;
                xmlDoc = null;
                MyIMG = null;
                DungeonIMG = null;
            }
            catch (Exception ex) { errorLogging.LogError(errorLogFile, ex); }

            try
            {
                Core.PluginInitComplete -= new EventHandler<EventArgs>(Core_PluginInitComplete);
                DestroyHUD();
                destroyNetEvents();
                destroyChatEvents();
                destroyCharStats();
                destroyWorldFilter();

                destroyD3D();
                ShutdownDHS();
                MobGroups = null;
                ActiveMobGroups = null;
                TrackLikeMobList = null;

           }
            catch (Exception ex) { errorLogging.LogError(errorLogFile, ex); }

        }
    }
}
