/*
 * Deletes local cache folders: either the whole cache location or the storage folders of one cache
 * group. The constructor registers the command name, its optional type and silent attributes, the
 * allowed type values and the help text. ExecuteAsync checks permissibility and resolves the type
 * into a ClearCacheType. It then gets folder paths from GetCachePathsFromType, prompts, and
 * recursively deletes each existing non-empty folder, recording the outcome in the returned
 * CmdResult. The work runs synchronously, and the Task is only created around the finished result.
 */
using com.sap.nw.nwbc.util.cache;
using NwbcConsole.BaseConsole;
using NwbcConsole.Commands.Base;
using NwbcConsole.Util;
using static NwbcConsole.Util.Enums;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;


#pragma warning disable CS8601

namespace NwbcConsole.Commands.Implementation
{
    public class CmdClearCache : AbstractCommand     
    {  
        private const string TYPE = "type";

        public CmdClearCache() : base()
        {
            Name = "CLRCACHE";
            // Inserting at index 0 puts type and silent ahead of any attribute strings the base
            // constructor already added.
            AttributeStrings.InsertRange(0, new string[] {TYPE, SILENT});

            // The values are the enum names in declared casing, while the parse further down
            // ignores case, so "abap" also selects Abap.
            PreDefinedValuesList.Add(TYPE, new List<string> { 								
                ClearCacheType.Abap.ToString(), 
                ClearCacheType.Portal.ToString(),
			    ClearCacheType.Theming.ToString(), 
                ClearCacheType.Landscape.ToString(),
                ClearCacheType.Edge.ToString()
            });

            QuickHelp = "Clears the content of the SAP Business Client cache directory.";

            FullHelp = "CLRCACHE " +
                "[--type:<cache folder type>] " +
                "[--silent]\r\n\r\n" +
               "[--t/--type:<cache folder type>]\r\n" +
               "\tOptional: Specifies the type of the local cache to clear.\r\n" +
               "\tAllowed values for type are:\r\n" +
               "\t\"ABAP\", \"PORTAL\", \"THEMING\", \"LANDSCAPE\", \"EDGE\"" +
               "\r\n\r\n" + "[--s/--silent]\r\n\tOptional: Silent mode, do not ask if ok to clear the cache." +
               "\r\n\r\n" + "If cache folder type is not specified, " +
               "the whole local cache directory will be cleared.";
        }

        public override Task<CmdResult> ExecuteAsync(List<CommandAttribute> attributes)
        {
           CmdResult result = new CmdResult();
           // When the check fails, the result is returned as the check left it, and no cache path
           // is looked up.
           if (!CheckPermissibility(result, attributes))
                return Task.FromResult(result);
           try
           {
               // With no type attribute the default All stands and the whole cache location is
               // cleared; the value is read from CmdAttributesList, not from the attributes
               // parameter.
               var attrType = ClearCacheType.All;
               if (CmdAttributesList.ContainsKey(TYPE))
               {
                   string sType = CmdAttributesList[TYPE].Value;
                   // TryParse sets attrType to the enum default on failure, so NotFound has to be
                   // assigned explicitly; "--type:all" parses to All and behaves like giving no
                   // type.
                   if (!Enum.TryParse(sType, true, out attrType))
                       attrType = ClearCacheType.NotFound;
               }

               if (attrType == ClearCacheType.All)
                   BcConsole.WriteLine($"Delete the complete cache.");
               else
               {
                   // An unknown type ends the command as Incomplete before any prompt or deletion.
                   if (attrType == ClearCacheType.NotFound)
                   {
                       BcConsole.WriteLine($"Given type value not found");
                       result.State = CmdState.Incomplete;
                       return Task.FromResult(result);
                   }
                   
                   BcConsole.WriteLine($"Delete only sub cache folders of type {attrType.ToString().ToUpper()}");
               }

               // The count shown in the prompt is the number of paths, for example five for Abap,
               // two for Portal or Theming, and one for All.
               var dict = GetCachePathsFromType(attrType);
               var res = ShowPrompt($"Do you really want to delete {dict.Count} cache folder(s)", "[y/n]");
               // Any prompt result other than Cancel proceeds with deletion, not only an explicit
               // yes.
               if (res != PromptResult.Cancel)
               {
                   foreach (var item in dict)
                   {
                       if (IsTestMode) { BcConsole.WriteLine("Delete cache folder: " + item); }
                       // Existence is checked first because IsDirectoryEmpty enumerates the path
                       // and needs it to exist; missing and empty folders are both reported as not
                       // existing.
                       if (Directory.Exists(item) && !IsDirectoryEmpty(item))
                       {
                           // delete
                           BcConsole.WriteLine($"Delete cache folder {item}");
                           Directory.Delete(item, true);
                           // Existence is checked again after the recursive delete, and the in-use
                           // message is printed only if the folder is still there without Delete
                           // having thrown.
                           var sok = !Directory.Exists(item);
                           if (sok) 
                               BcConsole.WriteLine($"Cache folder {item} successfully deleted.");
						   else
						   {
							   BcConsole.WriteLine($"Cannot delete {item} because at least one file is still in use.");
							   result.State = CmdState.Error;
						   }
                           
                       }
                       else
                       {
	                       BcConsole.WriteLine($"Cache folder {item} do not exist.");
                           result.State = CmdState.Continue;
                       }
                   }

                   if (IsTestMode) { result.Out = "ok"; }
               }
               else result.State = CmdState.Cancel;
            }
            catch (Exception ex)
            {
                // An exception from any folder stops the loop, so later folders are not processed;
                // the message goes to both the console and Out.
                BcConsole.WriteLine(ex.Message);
                result.State = CmdState.Exception;
                result.Out = ex.Message ?? "";
            }

            return Task.FromResult(result);
        }

        /// <summary>
        /// Each case asks CacheManagerFactory for the manager of one cache type, with false and 0,
        /// and collects its PathToStorage. All, NotFound and any other value fall to default and
        /// return only the root CacheLocation.
        /// </summary>
        internal static List<string> GetCachePathsFromType(ClearCacheType attrType)
        {
            var pathList = new List<string>();
			switch (attrType)
            {
                case ClearCacheType.Abap:
                    {
                        pathList.Add(CacheManagerFactory.GetCacheManager(CacheManagerType.ABAP, false, 0).PathToStorage);
                        pathList.Add(CacheManagerFactory.GetCacheManager(CacheManagerType.FIORI, false, 0).PathToStorage);
                        pathList.Add(CacheManagerFactory.GetCacheManager(CacheManagerType.WDA, false, 0).PathToStorage);
                        pathList.Add(CacheManagerFactory.GetCacheManager(CacheManagerType.BUZZ, false, 0).PathToStorage);
                        pathList.Add(CacheManagerFactory.GetCacheManager(CacheManagerType.FEDERATED, false, 0).PathToStorage);
                        break;
                    }
                case ClearCacheType.Portal:
                    {
                        pathList.Add(CacheManagerFactory.GetCacheManager(CacheManagerType.PORTAL, false, 0).PathToStorage);
                        
						pathList.Add(CacheManagerFactory.GetCacheManager(CacheManagerType.OFFLINE_WEBLIST, false, 0).PathToStorage);
                        break;
                    }
                case ClearCacheType.Theming:
                    pathList.Add(CacheManagerFactory.GetCacheManager(CacheManagerType.THEMING, false, 0).PathToStorage);
                    pathList.Add(CacheManagerFactory.GetCacheManager(CacheManagerType.THEMING_RESULT, false, 0).PathToStorage);
                    break;
                case ClearCacheType.Landscape:
                    pathList.Add(CacheManagerFactory.GetCacheManager(CacheManagerType.LANDSCAPE, false, 0).PathToStorage);
                    break;
                case ClearCacheType.Edge:
                    pathList.Add(CacheManagerFactory.GetCacheManager(CacheManagerType.EDGE, false, 0).PathToStorage);
                    break;
                default:
                    pathList.Add(CacheManagerFactory.CacheLocation);
                    break;
            }
            return pathList;
        }

        private bool IsDirectoryEmpty(string path)
        {
           // Any stops at the first file or subdirectory, so the whole directory is not listed.
           return !Directory.EnumerateFileSystemEntries(path).Any();
        }


    }
}
