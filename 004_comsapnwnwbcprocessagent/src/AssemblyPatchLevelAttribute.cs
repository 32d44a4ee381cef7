/*
 * Defines an assembly-level attribute, visible to COM, that stores a patch level string for
 * reading by reflection.
 */
using System;
using System.Runtime.InteropServices;

[ComVisible(true)]
[AttributeUsage(AttributeTargets.Assembly, Inherited = false)]
public sealed class AssemblyPatchLevelAttribute : Attribute {
    public AssemblyPatchLevelAttribute(string patchLevel) {
        PatchLevel = patchLevel;
    }

    public string PatchLevel { get; }
}
