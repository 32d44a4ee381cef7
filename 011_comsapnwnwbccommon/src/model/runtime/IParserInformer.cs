using System.Collections.Generic;

namespace com.sap.nw.nwbc.model.runtime
{
    /// <summary>
    /// Is told about every node a navigation tree parser reads.
    /// </summary>
    public interface IParserInformer
    {
        /// <summary>A node was read; <paramref name="inTags"/> are its tags and values.</summary>
        void OnAddNode(Dictionary<string, string> inTags);
    }
}
