/*
 * Assembly-only, non-inherited attribute carrying one patch-level string, set by the constructor
 * and exposed read-only.
 */
using System;

[AttributeUsage(AttributeTargets.Assembly, Inherited = false)]
[System.Runtime.InteropServices.ComVisible(true)]
public sealed class AssemblyPatchLevelAttribute : Attribute
{
    public AssemblyPatchLevelAttribute(string patchLevel)
    {
        this.PatchLevel = patchLevel;
    }

    public string PatchLevel { get; }
}
