/*
 * Implements the DMP console command, which reads data that SAP Business Client stores locally and
 * shows it either as a console table or as a CSV file. ExecuteAsync turns the type attribute into
 * a DisplayType and hands off to one Generate method per type. Five of these methods (settings,
 * history, tabs, closed tabs, favorites) query the shared SqliteWrapper singleton, and four of
 * them narrow their query through the user, service and connection attributes. The two options
 * methods read NwbcConfiguration instead. Each method builds its column headers and a list of
 * TextRow objects, then chooses CSV output when an out attribute has a value and table output
 * otherwise.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using com.sap.nw.nwbc.config;
using com.sap.nw.nwbc.util.sqlite;
using com.sap.nw.nwbc.util.sqlite.DataRecords;
using com.sap.nw.nwbc.util.trace;
using NwbcConsole.BaseConsole;
using NwbcConsole.Commands.Base;
using NwbcConsole.Util;
using static NwbcConsole.Util.Enums;

namespace NwbcConsole.Commands.Implementation
{
    /// <summary>
    /// Console command registered under the name DMP; every attribute value it uses is read from
    /// CmdAttributesList by the key constants below.
    /// </summary>
    public class CmdDisplayData : AbstractCommand
    {
        /// <summary>
        /// Attribute keys. They are registered in the constructor and used as dictionary keys in
        /// every CmdAttributesList lookup, so a name must match in both places.
        /// </summary>
        private const string TYPE = "type";
        private const string USER = "user";
        private const string SERVICE = "service";
        private const string CONNECTION = "connection";
        private const string OUT = "out";

        public CmdDisplayData()
        {
            Name = "DMP";
            // Inserting at index 0 places the five DMP attributes ahead of any attribute names
            // already held in AttributeStrings.
            AttributeStrings.InsertRange(0, new[]
            {
                TYPE, USER, SERVICE, CONNECTION, OUT
            });

            // Offered values for --type are the DisplayType member names. ExecuteAsync parses them
            // without regard to case, so "closedtabs" and "ClosedTabs" both select
            // DisplayType.ClosedTabs.
            PreDefinedValuesList.Add(TYPE, new List<string>
            {
                DisplayType.Settings.ToString(), DisplayType.History.ToString(),
                DisplayType.Tabs.ToString(), DisplayType.ClosedTabs.ToString(), 
                DisplayType.Favorites.ToString(), DisplayType.Options.ToString(),
                DisplayType.Adminoptions.ToString()
            });

            // Environment.SpecialFolder.Personal is the user's documents folder. The suggested
            // output is therefore <documents>\NwbcConsole\dmp.csv.
            var defaultLocation = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "NwbcConsole\\dmp.csv");
            // The suggested path is wrapped in double quotes, so a documents path that contains
            // spaces stays a single attribute value.
            PreDefinedValuesList.Add(OUT, new List<string>
            {
                "\"" + defaultLocation + "\""
            });

            QuickHelp = "Displays local data which is persisted by SAP Business Client.";

            FullHelp = "DMP --type:<data type> [--user:<user name>] [--service:<service ID of connection>] " +
                       "[--connection:<name of connection>] [--out:<drive: path filename>]" +
                       "\r\n" +
                       "\r\n--t/--type:<data type>" +
                       "\r\n\tSpecifies the type of data which should be shown." +
                       "\r\n\tAllowed values for data type are:" +
                       "\r\n\t\"SETTINGS\", \"HISTORY\", \"TABS\"" +
                       ", \"CLOSEDTABS\"" +
                       ", \"FAVORITES\", \"OPTIONS\"" +
                       ",  \"ADMINOPTIONS\"" +
                       "\r\n" +
                       "\r\n[--u/--user:<user name>]" +
                       "\r\n\tOptional: Specifies the user name for which the data should be filtered (if possible)" +
                       "\r\n" +
                       "\r\n[--s/--service:<service ID of connection>]" +
                       "\r\n\tOptional: Specifies the landscape service ID for which the data should be filtered" +
                       "\r\n" +
                       "\r\n[--c/--connection:<name of connection>]" +
                       "\r\n\tOptional: Specifies the name of the connection for which the data should be filtered" +
                       "\r\n" +
                       "\r\n[--o/--out:<drive: path filename>]" +
                       "\r\n\tOptional: If a filename is given, the output will be also written to the given file." +
                       "\r\n" +
                       "\r\nThe type \"ADMINOPTIONS\" is only allowed with administrator privileges."
                ;
        }

        /// <summary>
        /// Checks the attributes with TYPE passed to CheckPermissibility, then parses the type and
        /// awaits the matching generator. The generator's CmdState becomes the result state. An
        /// exception thrown outside the generators is printed, and cmdResult is returned as it
        /// stands.
        /// </summary>
        public override async Task<CmdResult> ExecuteAsync(List<CommandAttribute> attributes)
        {
            var cmdResult = new CmdResult();

            // If CheckPermissibility returns false, the result it has filled in is returned at
            // once and no data is read.
            if (!CheckPermissibility(cmdResult, attributes, TYPE))
            {
                return cmdResult;
            }

            try
            {
                // Stays None when no type attribute exists; the switch then answers Incomplete.
                DisplayType displayType = DisplayType.None;
                if (CmdAttributesList.ContainsKey(TYPE))
                {
                    var typeString = CmdAttributesList[TYPE].Value;
                    // Enum.TryParse with ignoreCase true accepts "history", "HISTORY" and similar.
                    // On failure the out value is reset to None explicitly, so an unknown text
                    // such as "foo" also ends in Incomplete.
                    if (!Enum.TryParse(typeString, true, out displayType))
                    {
                        displayType = DisplayType.None;
                    }
                }

                switch (displayType)
                {
                    case DisplayType.None:
                        // Returns a fresh CmdResult with state Incomplete instead of the cmdResult
                        // built above.
                        return new CmdResult(CmdState.Incomplete);

                    case DisplayType.Settings:
                        cmdResult.State = await GenerateSettings();
                        break;

                    case DisplayType.History:
                        cmdResult.State = await GenerateHistory();
                        break;

                    case DisplayType.Tabs:
                        cmdResult.State = await GenerateTabs();
                        break;

                    case DisplayType.ClosedTabs:
                        cmdResult.State = await GenerateClosedTabs();
                        break;

                    case DisplayType.Favorites:
                        cmdResult.State = await GenerateFavorites();
                        break;

                    case DisplayType.Options:
                        cmdResult.State = await GenerateOptions();
                        break;

                    case DisplayType.Adminoptions:
                        // AdminOnly is set only for this branch, so IsAllowed runs with the admin
                        // requirement in force. It is reset afterwards so later commands are not
                        // affected; a refused request yields NotAllowed and no data is read.
                        AdminOnly = true;
                        if (IsAllowed())
                        {
                            cmdResult.State = await GenerateAdminOptions();
                        }
                        else
                        {
                            cmdResult.State = CmdState.NotAllowed;
                        }
                        AdminOnly = false;
                        break;
                }

            }
            catch (Exception e)
            {
                BcConsole.WriteLine(e.Message);
            }

            return cmdResult;
        }

        /// <summary>
        /// Lists every row of the settings table. This method applies no user or connection filter,
        /// even when those attributes are given.
        /// </summary>
        private async Task<CmdState> GenerateSettings()
        {
            // Continue is the success state. Error means the database could not be opened, and
            // Exception means something threw along the way.
            var result = CmdState.Continue;

            try
            {
                // LoadDatabase must succeed before any table accessor is used. A false result
                // leads to the Error branch further down.
                if (await SqliteWrapper.Instance.LoadDatabase())
                {
                    BcConsole.WriteLine("Successfully connected to the database " + SqliteWrapper.DatabaseFilePath);

                    var settings = await SqliteWrapper.Instance.Settings.GenerateConsoleOut();
                    BcConsole.WriteLine(string.Format("Found {0} settings", settings.Count));
                    BcConsole.WriteLine();

                    // A header built without a width, such as "Key", gets whatever width
                    // ColumnHeader assigns by default. Timestamp is given a fixed 21.
                    var columnHeaders = new List<ColumnHeader>
                    {
                        new ColumnHeader("ScopeName"), new ColumnHeader("Key"), new ColumnHeader("Value"), new ColumnHeader("Timestamp", 21)
                    };
                    var rows = new List<TextRow>();

                    foreach (var setting in settings)
                    {
                        // Each cell array follows the header order exactly: ScopeName, Key, Value,
                        // Timestamp. The false first argument is passed to every row in this
                        // table.
                        rows.Add(new TextRow(false, new[]
                        {
                            setting.ScopeName, setting.Key, setting.Value, setting.Timestamp.ToString()
                        }));
                    }

                    // Output goes to CSV only when the out attribute exists and also carries a
                    // value. A bare --out with no value falls back to the console table.
                    if (CmdAttributesList.ContainsKey(OUT) && CmdAttributesList[OUT].HasValue)
                    {
                        // The raw attribute value is passed through CheckFileLocation, and the
                        // path it returns is what DoCSVOut writes to.
                        var output = CheckFileLocation(CmdAttributesList[OUT].Value);
                        TextFormatter.DoCSVOut(output, columnHeaders, rows);
                    }
                    else
                    {
                        TextFormatter.DoTableOut(columnHeaders, rows);
                    }

                    // In this method the database is closed only on the success path inside the
                    // try. The other database methods close it after the try/catch.
                    SqliteWrapper.Instance.CloseDatabase();
                }
                else
                {
                    BcConsole.WriteLine("Not possible to connect to database "  + SqliteWrapper.DatabaseFilePath);
                    result = CmdState.Error;
                }
            }
            catch (Exception e)
            {
                BcConsole.WriteLine(e.Message);
                result = CmdState.Exception;
            }

            return result;
        }

        /// <summary>
        /// Lists visit history. The rows are narrowed by the user ID and connection IDs taken from
        /// the attributes, and both lookups run after the database is open because they query it.
        /// </summary>
        private async Task<CmdState> GenerateHistory()
        {
            var result = CmdState.Continue;

            try
            {
                if (await SqliteWrapper.Instance.LoadDatabase())
                {
                    BcConsole.WriteLine("Successfully connected to the database " + SqliteWrapper.DatabaseFilePath);

                    // The filter helpers report what they find on the console. The user ID is -1
                    // and the list is empty when no matching attribute or record exists.
                    var userId = await GetUserIdFromAttributes();
                    var connectionIds = await GetConnectionIdsFromAttributes();

                    // The user ID and connection ID list are passed as they stand, -1 or empty
                    // included. How those values narrow the result is decided by
                    // Visits.GenerateConsoleOut.
                    var history = await SqliteWrapper.Instance.Visits.GenerateConsoleOut(userId, connectionIds);
                    BcConsole.WriteLine(string.Format("Found {0} history entries", history.Count));
                    BcConsole.WriteLine();

                    var columnHeaders = new List<ColumnHeader>
                    {
                        new ColumnHeader("User", 6), new ColumnHeader("Connection", 15), new ColumnHeader("CLT", 5),
                        new ColumnHeader("Type", 8), new ColumnHeader("Url"), new ColumnHeader("Title"),
                        new ColumnHeader("Hidden", 8), new ColumnHeader("WEB", 7), new ColumnHeader("Timestamp", 21)
                    };
                    var rows = new List<TextRow>();

                    foreach (var entry in history)
                    {
                        // Cell order mirrors the nine headers above. Boolean-like and numeric
                        // fields such as Hidden, WEB and Timestamp are turned into text with
                        // ToString.
                        rows.Add(new TextRow(false, new[]
                        {
                            entry.User.ToString(), entry.Connection, entry.CLT,
                            entry.Type, entry.Url, entry.Title, entry.Hidden.ToString(), entry.WEB.ToString(), entry.Timestamp.ToString()
                        }));
                    }

                    if (CmdAttributesList.ContainsKey(OUT) && CmdAttributesList[OUT].HasValue)
                    {
                        var output = CheckFileLocation(CmdAttributesList[OUT].Value);
                        TextFormatter.DoCSVOut(output, columnHeaders, rows);
                    }
                    else
                    {
                        TextFormatter.DoTableOut(columnHeaders, rows);
                    }
                }
                else
                {
                    BcConsole.WriteLine("Not possible to connect to database "  + SqliteWrapper.DatabaseFilePath);
                    result = CmdState.Error;
                }
            }
            catch (Exception e)
            {
                BcConsole.WriteLine(e.Message);
                result = CmdState.Exception;
            }

            // Called whether the load succeeded, failed or threw, so the singleton is closed each
            // time this method finishes.
            SqliteWrapper.Instance.CloseDatabase();

            return result;
        }

        /// <summary>
        /// Lists open tab entries. It uses the same load, filter, format and close sequence as
        /// GenerateHistory, with eleven columns.
        /// </summary>
        private async Task<CmdState> GenerateTabs()
        {
            var result = CmdState.Continue;

            try
            {
                if (await SqliteWrapper.Instance.LoadDatabase())
                {
                    BcConsole.WriteLine("Successfully connected to the database " + SqliteWrapper.DatabaseFilePath);

                    var userId = await GetUserIdFromAttributes();
                    var connectionIds = await GetConnectionIdsFromAttributes();

                    var tabs = await SqliteWrapper.Instance.Tabs.GenerateConsoleOut(userId, connectionIds);
                    BcConsole.WriteLine(string.Format("Found {0} tab entries", tabs.Count));
                    BcConsole.WriteLine();

                    var columnHeaders = new List<ColumnHeader>
                    {
                        new ColumnHeader("User", 6), new ColumnHeader("Connection"), new ColumnHeader("CLT", 5),
                        new ColumnHeader("Url"), new ColumnHeader("Title"), new ColumnHeader("CstTitle"),
                        new ColumnHeader("Type", 10), new ColumnHeader("Pinned", 8), new ColumnHeader("Selected", 10),
                        new ColumnHeader("Index", 7), new ColumnHeader("Timestamp", 21)
                    };
                    var rows = new List<TextRow>();

                    foreach (var entry in tabs)
                    {
                        // Eleven cells in header order; Pinned, Selected, Index and Timestamp are
                        // converted with ToString.
                        rows.Add(new TextRow(false, new[]
                        {
                            entry.User.ToString(), entry.Connection, entry.CLT,
                            entry.Url, entry.Title, entry.CstTitle, entry.Type, entry.Pinned.ToString(),
                            entry.Selected.ToString(), entry.Index.ToString(), entry.Timestamp.ToString()
                        }));
                    }

                    if (CmdAttributesList.ContainsKey(OUT) && CmdAttributesList[OUT].HasValue)
                    {
                        var output = CheckFileLocation(CmdAttributesList[OUT].Value);
                        TextFormatter.DoCSVOut(output, columnHeaders, rows);
                    }
                    else
                    {
                        TextFormatter.DoTableOut(columnHeaders, rows);
                    }
                }
                else
                {
                    BcConsole.WriteLine("Not possible to connect to database "  + SqliteWrapper.DatabaseFilePath);
                    result = CmdState.Error;
                }
            }
            catch (Exception e)
            {
                BcConsole.WriteLine(e.Message);
                result = CmdState.Exception;
            }

            SqliteWrapper.Instance.CloseDatabase();

            return result;
        }

        /// <summary>
        /// Lists closed tab entries. It follows the same sequence as GenerateHistory, and the
        /// session and window index fields tell the closed tabs apart.
        /// </summary>
        private async Task<CmdState> GenerateClosedTabs()
        {
            var result = CmdState.Continue;

            try
            {
                if (await SqliteWrapper.Instance.LoadDatabase())
                {
                    BcConsole.WriteLine("Successfully connected to the database " + SqliteWrapper.DatabaseFilePath);

                    var userId = await GetUserIdFromAttributes();
                    var connectionIds = await GetConnectionIdsFromAttributes();

                    var closedTabs = await SqliteWrapper.Instance.ClosedTabs.GenerateConsoleOut(userId, connectionIds);
                    BcConsole.WriteLine(string.Format("Found {0} closed tab entries", closedTabs.Count));
                    BcConsole.WriteLine();

                    var columnHeaders = new List<ColumnHeader>
                    {
                        new ColumnHeader("User", 6), new ColumnHeader("Connection"), new ColumnHeader("CLT", 5),
                        new ColumnHeader("Session"), new ColumnHeader("Url"), new ColumnHeader("Type", 6),
                        new ColumnHeader("SortIdx", 9), new ColumnHeader("UsrClose", 10), new ColumnHeader("WndIdx", 8),
                        new ColumnHeader("Timestamp", 21)
                    };
                    var rows = new List<TextRow>();

                    foreach (var entry in closedTabs)
                    {
                        // Ten cells matching the ten headers. SortIdx, UsrClose, WndIdx and
                        // Timestamp are converted with ToString.
                        rows.Add(new TextRow(false, new[]
                        {
                            entry.User.ToString(), entry.Connection, entry.CLT, entry.Session, entry.Url,
                            entry.Type, entry.SortIdx.ToString(), entry.UsrClose.ToString(), entry.WndIdx.ToString(),
                            entry.Timestamp.ToString()
                        }));
                    }

                    if (CmdAttributesList.ContainsKey(OUT) && CmdAttributesList[OUT].HasValue)
                    {
                        var output = CheckFileLocation(CmdAttributesList[OUT].Value);
                        TextFormatter.DoCSVOut(output, columnHeaders, rows);
                    }
                    else
                    {
                        TextFormatter.DoTableOut(columnHeaders, rows);
                    }
                }
                else
                {
                    BcConsole.WriteLine("Not possible to connect to database "  + SqliteWrapper.DatabaseFilePath);
                    result = CmdState.Error;
                }
            }
            catch (Exception e)
            {
                BcConsole.WriteLine(e.Message);
                result = CmdState.Exception;
            }

            SqliteWrapper.Instance.CloseDatabase();

            return result;
        }

        /// <summary>
        /// Lists favorites. Each row carries FavoriteId and ParentId, so the favorite tree can be
        /// followed through the ParentId column.
        /// </summary>
        private async Task<CmdState> GenerateFavorites()
        {
            var result = CmdState.Continue;

            try
            {
                if (await SqliteWrapper.Instance.LoadDatabase())
                {
                    BcConsole.WriteLine("Successfully connected to the database " + SqliteWrapper.DatabaseFilePath);

                    var userId = await GetUserIdFromAttributes();
                    var connectionIds = await GetConnectionIdsFromAttributes();

                    var favorites = await SqliteWrapper.Instance.Favorites.GenerateConsoleOut(userId, connectionIds);
                    BcConsole.WriteLine(string.Format("Found {0} favourites.", favorites.Count));
                    BcConsole.WriteLine();

                    var columnHeaders = new List<ColumnHeader>
                    {
                        new ColumnHeader("User", 6), new ColumnHeader("Connection"), new ColumnHeader("CLT", 5),
                        new ColumnHeader("FavoriteId", 10), new ColumnHeader("Name"), new ColumnHeader("Type", 10),
                        new ColumnHeader("Root", 8), new ColumnHeader("ParentId", 10), new ColumnHeader("Index", 8),
                        new ColumnHeader("Url"), new ColumnHeader("Timestamp", 21)
                    };
                    var rows = new List<TextRow>();

                    foreach (var entry in favorites)
                    {
                        // Root and ParentId are placed in the row as they are, with no conversion,
                        // while Index and Timestamp are converted with ToString.
                        rows.Add(new TextRow(false, new[]
                        {
                            entry.User.ToString(), entry.Connection, entry.CLT, entry.FavoriteId, entry.Name,
                            entry.Type, entry.Root, entry.ParentId, entry.Index.ToString(), entry.Url,
                            entry.Timestamp.ToString()
                        }));
                    }

                    if (CmdAttributesList.ContainsKey(OUT) && CmdAttributesList[OUT].HasValue)
                    {
                        var output = CheckFileLocation(CmdAttributesList[OUT].Value);
                        TextFormatter.DoCSVOut(output, columnHeaders, rows);
                    }
                    else
                    {
                        TextFormatter.DoTableOut(columnHeaders, rows);
                    }
                }
                else
                {
                    BcConsole.WriteLine("Not possible to connect to database "  + SqliteWrapper.DatabaseFilePath);
                    result = CmdState.Error;
                }
            }
            catch (Exception e)
            {
                BcConsole.WriteLine(e.Message);
                result = CmdState.Exception;
            }

            SqliteWrapper.Instance.CloseDatabase();

            return result;
        }

        /// <summary>
        /// Lists the user options held in NwbcConfiguration. It reads them by reflection over the
        /// public properties of SingleOptionsByUser, not from the SQLite tables.
        /// </summary>
        private async Task<CmdState> GenerateOptions()
        {
            var result = CmdState.Continue;

            try
            {
                BcConsole.WriteLine("Loading SAP BC Configuration data.");
                BcConsole.WriteLine();
                // Prints "Waiting..." with no line break; Overwrite then replaces it with the load
                // message once Initialize has completed.
                BcConsole.Write("Waiting...");
                await NwbcConfiguration.Initialize();

                BcConsole.Overwrite("User Options loaded from " + CfgUtil.UserConfigFilePath + "\r\n");
                BcConsole.WriteUnderLine("");
                BcConsole.WriteLine();

                var columnHeaders = new List<ColumnHeader>
                {
                    new ColumnHeader("Name"), new ColumnHeader("Value"), new ColumnHeader("Default")
                };
                var rows = new List<TextRow>();

                // Reflection over the options object. Each public property becomes a candidate row
                // with its name, its current value and its declared default.
                var cfg = NwbcConfiguration.Instance.SingleOptionsByUser;
                var type = cfg.GetType();
                PropertyInfo[] props = type.GetProperties();
                foreach (var p in props)
                {
                    // Each property has its own try. A getter that throws is logged at verbose
                    // level and skipped, and the remaining properties still get listed.
                    try
                    {
                        var value = p.GetValue(cfg, null);
                        var valueAsString = GetOptionsValueAsString(value);
                        // A property becomes a row only when its value is not null and its name is
                        // not "Final". It must also not be reported by CfgUtil as persistent,
                        // registry-based or landscape-based. valueAsString is computed before this
                        // test, so it is also computed for properties that get skipped.
                        if (value != null && !p.Name.Equals("Final") && !CfgUtil.IsPersistent(p.Name, cfg)
                            && !CfgUtil.IsRegistryProperty(p.Name, cfg) && !CfgUtil.IsLandscapeProperty(p.Name, cfg))
                        {
                            // The default comes from the property's custom attribute. A missing
                            // default (null) is shown as an empty string by
                            // GetOptionsValueAsString.
                            var defaultOption = cfg.GetObjectsDefaultValueByCustomAttribute(p.Name);
                            var defaultValue = GetOptionsValueAsString(defaultOption);
                            rows.Add(new TextRow(false, new[]
                            {
                                p.Name, valueAsString, defaultValue
                            }));
                        }
                    }
                    catch
                    {
                        Log.Verbose("Could not get value for property " + p.Name);
                    }
                }

                if (CmdAttributesList.ContainsKey(OUT) && CmdAttributesList[OUT].HasValue)
                {
                    var output = CheckFileLocation(CmdAttributesList[OUT].Value);
                    TextFormatter.DoCSVOut(output, columnHeaders, rows);
                }
                else
                {
                    TextFormatter.DoTableOut(columnHeaders, rows);
                }
            }
            catch (Exception e)
            {
                BcConsole.WriteLine(e.Message);
                result = CmdState.Exception;
            }

            // Closes the SQLite singleton even though this method never opened it.
            SqliteWrapper.Instance.CloseDatabase();

            return result;
        }

        /// <summary>
        /// Lists administrator options from the SingleOptionsByAdmin dictionary. Each option is
        /// compared with the default declared on the matching user-options property, and a
        /// preceding Final entry is shown as a mark on that option's row.
        /// </summary>
        private async Task<CmdState> GenerateAdminOptions()
        {
            var result = CmdState.Continue;

            try
            {
                BcConsole.WriteLine("Loading SAP BC Configuration data.");
                BcConsole.WriteLine();
                BcConsole.Write("Waiting...");
                await NwbcConfiguration.Initialize();

                BcConsole.Overwrite("Administrator Options loaded from " + CfgUtil.AdminConfigFilePath+ "\r\n");
                BcConsole.WriteUnderLine("");
                BcConsole.WriteLine();

                // Diff and Final are mark columns that hold "X" or stay empty. Default is filled
                // only when the value differs from it.
                var columnHeaders = new List<ColumnHeader>
                {
                    new ColumnHeader("Diff", 6),new ColumnHeader("Name"), new ColumnHeader("Value"), new ColumnHeader("Final", 7), new ColumnHeader("Default", 20)
                };
                var rows = new List<TextRow>();

                Dictionary<string, object> singleOptions = NwbcConfiguration.Instance.SingleOptionsByAdmin;
                var cfg = NwbcConfiguration.Instance.SingleOptionsByUser;
                // Carries a Final marker from one dictionary entry to the next Value entry. The
                // flag is not tied to a particular option ID, so the Final mark lands on whichever
                // Value entry is enumerated after it.
                bool markAsFinal = false;
                foreach (KeyValuePair<string, object> entry in singleOptions)
                {
                    // Each key is read as an option enum name and a custom attribute ID separated
                    // by '~'. parts[0] selects the option and parts[1] selects the kind of entry.
                    var parts = entry.Key.Split('~');
                    CfgEnums id;
                    // Keys whose first part does not parse as a CfgEnums member are skipped
                    // without output.
                    if (Enum.TryParse(parts[0], out id))
                    {
                        var idName = CfgUtil.GetMemberNameByPropertyID(id);
                        var valueAsString = GetOptionsValueAsString(entry.Value);
                        // A Value entry produces one row. For example, if "X~Final" is enumerated
                        // just before "X~Value", the X row gets "X" in the Final column.
                        if (parts[1] == CfgUtil.CustomAttributeID.Value.ToString())
                        {
                            var defaultOption = cfg.GetObjectsDefaultValueByCustomAttribute(idName);
                            var defaultValue = GetOptionsValueAsString(defaultOption);
                            // A difference is flagged only when a default exists and its text form
                            // differs. Options without a declared default never get a Diff mark,
                            // and their Default cell stays empty.
                            bool differsFromDefault = defaultOption != null && defaultValue != valueAsString;
                            // The difference flag is also passed as the TextRow's first argument,
                            // unlike the other listings, which always pass false.
                            rows.Add(new TextRow(differsFromDefault, new[]
                            {
                                (differsFromDefault ? "X" : ""), idName, valueAsString,
                                (markAsFinal ? "X" : ""), (differsFromDefault ? defaultValue : "")
                            }));
                            // Reset right after use so a Final marker applies to one row only.
                            markAsFinal = false;
                        }
                        else if (parts[1] == CfgUtil.CustomAttributeID.Final.ToString())
                        {
                            // A Final entry adds no row of its own; it only sets the marker for
                            // the next Value entry.
                            markAsFinal = true;
                        }
                    }
                }

                if (CmdAttributesList.ContainsKey(OUT) && CmdAttributesList[OUT].HasValue)
                {
                    var output = CheckFileLocation(CmdAttributesList[OUT].Value);
                    TextFormatter.DoCSVOut(output, columnHeaders, rows);
                }
                else
                {
                    TextFormatter.DoTableOut(columnHeaders, rows);
                }
            }
            catch (Exception e)
            {
                BcConsole.WriteLine(e.Message);
                result = CmdState.Exception;
            }

            SqliteWrapper.Instance.CloseDatabase();

            return result;
        }

        /// <summary>
        /// Turns an option value into a single display string, with null giving "". Plain strings
        /// are tested before IEnumerable, because a string is itself enumerable and would otherwise
        /// be split into characters.
        /// </summary>
        private string GetOptionsValueAsString(object value)
        {
            string valueAsString = "";
            if (value != null)
            {
                if (value is string)
                {
                    valueAsString = value.ToString();
                }
                else if (value is string[])
                {
                    // String arrays are joined directly; for example {"a","b"} becomes "a, b".
                    valueAsString = string.Join(", ", value as string[]);
                }
                else if (value is IEnumerable)
                {
                    // Other collections are built item by item with a trailing ", " after each,
                    // and TrimEnd strips the last separator. For example, a list of 1 and 2 gives
                    // "1, 2, " and then "1, 2", while an empty collection gives "".
                    var enumerable = value as IEnumerable;

                    foreach (var v in enumerable)
                    {
                        valueAsString += string.Format("{0}, ", v);
                    }
                    valueAsString = valueAsString.TrimEnd(',', ' ');
                }
                else
                {
                    // Any other object, such as a bool or number, uses its ToString form.
                    valueAsString = value.ToString();
                }
            }
            return valueAsString;
        }

        /// <summary>
        /// Resolves the --user attribute to a user record ID through the Users table. -1 is
        /// returned both when no user attribute was given and when no record matches the name, and
        /// the not-found case is reported on the console.
        /// </summary>
        private async Task<long> GetUserIdFromAttributes()
        {
            long userId = -1;

            // Both conditions are needed, so an attribute given with no value is treated like no
            // attribute.
            if (CmdAttributesList.ContainsKey(USER) && CmdAttributesList[USER].HasValue)
            {
                var record = await SqliteWrapper.Instance.Users.GetRecordForUserName(CmdAttributesList[USER].Value);
                if (record != null)
                {
                    BcConsole.WriteLine(string.Format("Found user record for name {0} with unique ID = {1}",
                        CmdAttributesList[USER].Value, record.Id));
                    userId = record.Id;
                }
                else
                {
                    BcConsole.WriteLine("No user record for name " + CmdAttributesList[USER].Value + " found.");
                }
            }

            return userId;
        }

        /// <summary>
        /// Collects connection record IDs from two independent sources: every record for the
        /// --service ID and every record for the --connection name. The IDs are appended into one
        /// list.
        /// </summary>
        private async Task<List<long>> GetConnectionIdsFromAttributes()
        {
            var connectionIds = new List<long>();
            // The service lookup runs first, so its IDs come first in the list. A connection that
            // matches both the service and the name is added twice.
            if (CmdAttributesList.ContainsKey(SERVICE) && CmdAttributesList[SERVICE].HasValue)
            {
                var records = await SqliteWrapper.Instance.Connections.GetListOfRecordsForServiceId(CmdAttributesList[SERVICE].Value);
                // Zero matches only prints a message and adds nothing. An empty list therefore
                // results both when neither attribute is given and when nothing matches.
                if (records.Count > 0)
                {
                    BcConsole.WriteLine(string.Format("Found {0} connection records for landscape service {1}",
                        records.Count, CmdAttributesList[SERVICE].Value));
                    foreach (var record in records)
                    {
                        connectionIds.Add(record.Id);
                    }
                }
                else
                {
                    BcConsole.WriteLine("No connection records for landscape service " + CmdAttributesList[SERVICE].Value + " found.");
                }
            }

            // Runs whether or not the service lookup found anything. The name matches extend the
            // same list rather than narrowing it.
            if (CmdAttributesList.ContainsKey(CONNECTION) && CmdAttributesList[CONNECTION].HasValue)
            {
                var connections = await SqliteWrapper.Instance.Connections.GetListOfRecordsForName(CmdAttributesList[CONNECTION].Value);
                if (connections.Count > 0)
                {
                    BcConsole.WriteLine(string.Format("Found {0} connection records for connection name {1}",
                        connections.Count, CmdAttributesList[CONNECTION].Value));
                    foreach (var record in connections)
                    {
                        connectionIds.Add(record.Id);
                    }
                }
                else
                {
                    BcConsole.WriteLine("No connection records for connection name " + CmdAttributesList[CONNECTION].Value + " found.");
                }
            }
            return connectionIds;
        }
    }
}
