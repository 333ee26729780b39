/*
 * Finds XML nodes by name with a recursive walk over node lists. FindNode and FindNodeByAttribute
 * return null whatever they are given.
 */
using System.Xml;

namespace Storage.CrmDataProvider.Helper
{
    public class XmlHelper
    {
#pragma warning disable CS1587 // XML comment is not placed on a valid language element
        public static XmlNode FindNode(object p1, object p2)
        {
            return null;
        }
#pragma warning restore CS1587 // XML comment is not placed on a valid language element

        /// <summary>
        /// Finds Nodes by name
        /// </summary>
        public static System.Collections.Generic.List<XmlNode> FindNodes(string nodeName, XmlNodeList nodes)
        {
            // Instantiate List
            System.Collections.Generic.List<XmlNode> tmpNodes = new System.Collections.Generic.List<XmlNode>();

            // Compares XmlNode.Name with ordinal, case-sensitive equality, so a prefixed name such
            // as "x:item" must be passed with its prefix.
            foreach (XmlNode node in nodes)
            {
                if (node.Name == nodeName)
                {
                    tmpNodes.Add(node);
                }

            }

            // Descendants are gathered only after every match at this level, then child by child.
            // The result therefore lists the direct matches first, followed by each subtree's
            // matches in turn.
            foreach (XmlNode node in nodes)
            {
                tmpNodes.AddRange(FindNodes(nodeName, node.ChildNodes));
            }

            return tmpNodes;
        }

        /// <summary>
        /// Finds Node by attribute
        /// </summary>
        public static XmlNode FindNodeByAttribute(string attributeName, string attributeValue, XmlNodeList nodes, bool caseSensitive = true)
        {
            return null;
        }
    }
}
