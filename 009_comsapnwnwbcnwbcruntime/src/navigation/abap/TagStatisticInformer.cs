namespace com.sap.nw.nwbc.nwbcruntime.navigation.abap
{
    using com.sap.nw.nwbc.model.runtime;
    using com.sap.nw.nwbc.util.trace;
    using System.Collections.Generic;

    /// <summary>
    /// Informer to collect statical information about 
    /// tag usage.
    /// </summary>
    /// <seealso cref="IParserInformer" />
    public class TagStatisticInformer : IParserInformer
    {
        /// <summary>
        /// The tag information
        /// </summary>
        private Dictionary<string, int> TagInfo = new Dictionary<string, int>();

        /// <summary>
        /// Initializes a new instance of the <see cref="TagStatisticInformer"/> class.
        /// </summary>
        public TagStatisticInformer() { }

        /// <summary>
        /// When a node is added to the tree, the node is reported here.
        /// </summary>
        /// <param name="inTags">The tags of the newly added node</param>
        public void OnAddNode(Dictionary<string, string> inTags)
        {
            // Counts the number of items that contain each tag. A tag is counted at most once per
            // item, because the map stores one value per key.
            foreach (string key in inTags.Keys)
            {
                if (TagInfo.ContainsKey(key))
                    TagInfo[key]++;
                else
                    TagInfo.Add(key, 1);
            }
        }

        /// <summary>
        /// In this informer this method prints all the information it has gathered.
        /// This method is artifical and not part of the interface, but can be used for verbose printing.
        /// </summary>
        /// <param name="total">The total.</param>
        public void PrintResults(int total)
        {
            Log.Verbose(" ------- Statistic ------");
            foreach (KeyValuePair<string, int> pair in TagInfo)
            {
                // The percentage is the share of the given total. For example, 25 of 200 prints as
                // 12.500%. A total of 0 yields Infinity or NaN in the output.
                Log.Verbose(string.Format("\t{0,8:f3}%\t'{1}'", pair.Value * 100.0 / total, pair.Key));
            }
        }
    }
}
