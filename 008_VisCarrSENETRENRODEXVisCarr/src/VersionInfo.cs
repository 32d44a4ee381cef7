namespace VisCarrSE_NET.RENRODEXVisCarr
{
    /// <summary>
    /// Ce fichier .cs contient les méta-données liées à l'assemblage qui proviennent du fichier .h
    /// (VisCarrSE810/RENRODEXVisCarr/VersionInfo.hxx). 
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.ProgIdAttribute("RENRODEXVisCarr.VersionInfo")]
    [System.Runtime.InteropServices.GuidAttribute("F04F8499-0720-40E5-BC7E-247462A22DFF")]
    public class VersionInfo
    {

        /// <summary>
        /// These are compile-time constants, so other assemblies copy their values at build time;
        /// after a change, dependent assemblies show the old values until they are rebuilt.
        /// </summary>
        public const string Comments = "";
        public const string CompanyName = "Contoso";
        public const string InternalName = "-";
        public const string LegalCopyright = "Copyright (C) Contoso 1993-2026";
        public const string OriginalFilename = "-";
        public const string SAP_Hint = "-";
        public struct product
        {
            // the assembly version has the format "{Major}.{Minor}.{Build}.{Revision}".
            public const string FileVersion  = "8100.1.0";
            /// <summary>
            /// Matches SAPPC_RELEASE + SAPPC_VERSION_SEPTEXT + SAPPC_RELEASE_TEXT ("810" + " " +
            /// "Final Release - 64bit"). The two are written out separately, so both places must be
            /// edited together.
            /// </summary>
            public const string ProductVersion = "810 Final Release - 64bit";
        }

        // Derives from the C/C++ Standard Version Numbering (PCVERS) = VERSION_NO macro (VisCarrSE810/sappcver.h)
        public const string Build_No = "2308785";       // BUILD NO = CI_BUILD_NO macro (vbld7.h)        
        public const string SAPPC_RELEASE_NO = "8100";  //  macro (VisCarrSE810/sappcver.h)
        public const string SAPPC_RELEASE = "810";      //  macro (VisCarrSE810/sappcver.h)
        public const string SAPPC_VERSION_SEP = ".";    //  macro (VisCarrSE810/sappcver.h)
        public const string SAPPC_VERSION_SEPTEXT = " "; //  macro (VisCarrSE810/sappcver.h)
        public const string SAPPC_RELEASE_TEXT = "Final Release - 64bit";      //  macro (VisCarrSE810/sappcver.h)
        /// <summary>
        /// FileVersion matches SAPPC_RELEASE_NO, SAPPC_PATCH_LEVEL_STR and SAPPC_PATCH_NO_STR
        /// joined by SAPPC_VERSION_SEP ("8100" "." "1" "." "0" = "8100.1.0"), so these values and
        /// FileVersion must change together.
        /// </summary>
        public const string SAPPC_PATCH_LEVEL_STR = "1";//  macro (VisCarrSE810/sappcver.h)
        public const string SAPPC_PATCH_NO_STR = "0";   //  macro (VisCarrSE810/sappcver.h)


    }
}
