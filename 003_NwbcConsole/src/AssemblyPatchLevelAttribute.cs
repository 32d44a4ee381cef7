/*
 * Assembly-level attribute that stores the patch-level string passed to its constructor and
 * exposes it read-only.
 */
using System;

[AttributeUsage(AttributeTargets.Assembly, Inherited = false)]
[System.Runtime.InteropServices.ComVisible(true)]
public sealed class AssemblyPatchLevelAttribute : Attribute {
    public AssemblyPatchLevelAttribute(string patchLevel) {
        this.PatchLevel = patchLevel;
    }
    public string PatchLevel { get; }
}
