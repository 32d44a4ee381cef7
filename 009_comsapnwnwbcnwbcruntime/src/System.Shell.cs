/*
 * Defines an assembly-level attribute that stores one patch-level string, readable later through
 * its get-only PatchLevel property.
 */
using com.sap.nw.nwbc.util.trace;
using System;

[System.Runtime.InteropServices.ComVisible(true)]
[AttributeUsage(AttributeTargets.Assembly, Inherited = false)]
public sealed class AssemblyPatchLevelAttribute : Attribute
{
    public AssemblyPatchLevelAttribute(String patchLevel) { this.PatchLevel = patchLevel; }
    public String PatchLevel { get; }
}
