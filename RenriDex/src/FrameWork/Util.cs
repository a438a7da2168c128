namespace RenriDex.FrameWork
{
    using System.Linq;
    using System.Xml.Linq;

    internal static class Util
    {
        /// <summary>
        /// Copies the tree with local names only: namespaces and attributes are dropped, leaves
        /// keep their text.
        /// </summary>
        public static XElement StripNameSpace(XElement root)
        {
            return new XElement(root.Name.LocalName,
                root.HasElements
                    ? root.Elements().Select(StripNameSpace)
                    : (object)root.Value);
        }
    }
}
