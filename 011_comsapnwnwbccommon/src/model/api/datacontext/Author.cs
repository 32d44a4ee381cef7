using com.sap.nw.nwbc.model.node;
using com.sap.nw.nwbc.model.runtime;

namespace com.sap.nw.nwbc.model.api.datacontext
{
    /// <summary>
    /// Who accesses a data context: the page of a canvas, of a side panel or of the assistant
    /// window, with the node it shows.
    /// </summary>
    public class Author
    {
        /// <summary>Kind of page.</summary>
        public enum Kinds
        {
            Canvas,
            Sidepanel,
            Joule,
        }

        private Author(Kinds kind, Node node)
        {
            Kind = kind;
            Node = node;
        }

        public Kinds Kind { get; }

        public Node Node { get; }

        public static Author ForCanvas(Session session)
        {
            return new Author(Kinds.Canvas, session.Node);
        }

        public static Author ForSidepanel(Node node)
        {
            return new Author(Kinds.Sidepanel, node);
        }

        public static Author ForJoule(Node node)
        {
            return new Author(Kinds.Joule, node);
        }
    }
}
