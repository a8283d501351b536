/*
 * Exposes an XElement as a node whose Children list holds the element's attributes, built on first
 * read and cached. Add and SetAttribute change the underlying XML and clear the cache so the next
 * read rebuilds it. If the element's namespace differs from its parent's and has no prefix, the
 * list also gets an xmlns attribute unless an equal one is present.
 */
using System.Collections.Generic;
using System.Xml.Linq;

namespace Adx
{
    internal class AdxElement : AdxContainer, IAdxElement, IAdxNode
    {
        /// <summary>
        /// Cached attribute list; null means it must be rebuilt from the XML.
        /// </summary>
        private List<IAdxNode> children;

        public AdxElement(XElement e) : base(e)
        {
        }

        private XElement xmlElement => (XElement) XmlObject;

        public void Add(IAdxNode element)
        {
            // The argument must be an AdxNode, otherwise the cast throws InvalidCastException.
            var item = (AdxNode) element;
            xmlElement.Add(item.XmlObject);
            children = null;
        }

        public override List<IAdxNode> Children
        {
            get
            {
                if (children == null)
                {
                    children = new List<IAdxNode>();
                    foreach (var attribute in xmlElement.Attributes())
                    {
                        children.Add(new AdxAttribute(attribute));
                    }

                    var defaultNamespace = NamespaceUri;
                    if (!string.IsNullOrEmpty(defaultNamespace))
                    {
                        // With no parent the comparison is against null, so a non-empty namespace
                        // always goes on to the prefix check.
                        if (defaultNamespace != Parent?.NamespaceUri)
                        {
                            // A null or empty prefix means the namespace is unprefixed, so it
                            // needs a default declaration.
                            if (string.IsNullOrEmpty(GetPrefixForNamespace(defaultNamespace)))
                            {
                                var exists = false;
                                foreach (var att in children)
                                {
                                    if (att.LocalName == "xmlns")
                                    {
                                        if (string.IsNullOrEmpty(att.NamespaceUri))
                                        {
                                            if (att.Value == defaultNamespace)
                                            {
                                                exists = true;
                                            }
                                        }
                                    }
                                }

                                if (!exists)
                                {
                                    // The attribute is placed first in the list only and is never
                                    // added to the element itself.
                                    children.Insert(0, new AdxAttribute(new XAttribute("xmlns",
                                        defaultNamespace)));
                                }
                            }
                        }
                    }
                }

                return children;
            }
        }

        public override IAdxNode SetAttribute(IAdxNode item)
        {
            var result = base.SetAttribute(item);
            // The base call may change the element's attributes, so the cache is dropped.
            children = null;
            return result;
        }

        public override string Value
        {
            get => xmlElement.Value;
            set => xmlElement.Value = value;
        }

        public override string LocalName => xmlElement.Name.LocalName;

        public override string NamespaceUri => xmlElement.Name.NamespaceName;

        public string GetPrefixForNamespace(string namespaceUri)
        {
            return xmlElement.GetPrefixOfNamespace(namespaceUri);
        }

        public bool IsEmpty => xmlElement.IsEmpty;
    }
}
