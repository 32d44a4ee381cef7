/*
 * Builds a version text from assembly metadata: the product name, the informational version and
 * the patch level, each added only when its attribute exists. It then always ends with the
 * assembly's four-part build version. The text is printed in one call and a completed task is
 * returned.
 */
using System.Reflection;
using System.Threading.Tasks;
using System.Collections.Generic;
using NwbcConsole.BaseConsole;
using NwbcConsole.Commands.Base;
using static NwbcConsole.Util.Enums;

namespace NwbcConsole.Commands.Implementation
{
	public class CmdVersion : AbstractCommand
    {
		public CmdVersion()
		{
			Name = "VERSION";
			QuickHelp = "Displays the current version info of SAP Business Client.";
			FullHelp = "VERSION";
        }

		/// <summary>
		/// Display information about the build version of NWBC
		/// </summary>
		/// <param name="attributes"></param>
		/// <returns></returns>
		public override Task<CmdResult> ExecuteAsync(List<CommandAttribute> attributes)
		{
			var cmdResult = new CmdResult();

			if (!CheckPermissibility(cmdResult, attributes))
				return Task.FromResult(cmdResult);

			// Every piece is added with a "\n\r" prefix, so the printed text starts with a line
			// break.
			string fullVersion = "";

			// Getting the AssemblyProduct
			System.Attribute attr = Assembly.GetExecutingAssembly().GetCustomAttribute(typeof(AssemblyProductAttribute));
			AssemblyProductAttribute productAttribute = attr as AssemblyProductAttribute;
			// GetCustomAttribute returns null when the attribute is absent, and the `as` cast also
			// gives null for a different type. In both cases the line is skipped.
			if (productAttribute != null)
			{
				fullVersion += "\n\r" + productAttribute.Product;
			}

			// Getting the AssemblyInformationalVersion
			attr = Assembly.GetExecutingAssembly().GetCustomAttribute(typeof(AssemblyInformationalVersionAttribute));
			AssemblyInformationalVersionAttribute versionAttribute =
				attr as AssemblyInformationalVersionAttribute;
			if (versionAttribute != null)
			{
				fullVersion += "\n\r" + versionAttribute.InformationalVersion;
			}

			// Getting the AssemblyPatchLevel
			attr = Assembly.GetExecutingAssembly().GetCustomAttribute(typeof(AssemblyPatchLevelAttribute));
			AssemblyPatchLevelAttribute patchAttribute =
				attr as AssemblyPatchLevelAttribute;
			if (patchAttribute != null)
			{
				fullVersion += "\n\r" + patchAttribute.PatchLevel;
			}

			// Unlike the attributes above, this line is added even when all three are missing.
			fullVersion += "\n\r" + "Build: " + Assembly.GetExecutingAssembly().GetName().Version;

			BcConsole.WriteLine(fullVersion);
			return Task.FromResult(cmdResult);
		}
    }
}
