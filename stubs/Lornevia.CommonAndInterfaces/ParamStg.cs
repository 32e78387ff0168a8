// Stand-in for the maker's common library (Lornevia.CommonAndInterfaces): a parameter storage over an
// in-memory tree of named nodes with string values, read from the registry or from an XML file and
// saved to an XML file.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Lornevia.CommonAndInterfaces.Interop.StructuredParameterStorage;
using Lornevia.CommonAndInterfaces.ManagedInterfaces;
using Microsoft.Win32;

namespace Lornevia.CommonAndInterfaces.Utility
{
    public class ParamStg : IHierarchicalParameterStg
    {
        private readonly ParamStgNode root;
        private readonly string storagePath;
        private ParamStgNode current;

        private ParamStg(ParamStgNode root, string storagePath)
        {
            this.root = current = root;
            this.storagePath = storagePath;
        }

        /// <summary>An empty storage whose root node has this name.</summary>
        public static ParamStg NewXMLStg(string name)
        {
            return new ParamStg(new ParamStgNode(name, null), "xmlfile:" + name);
        }

        /// <summary>Reads a file in the format that SaveToXmlFileEx writes.</summary>
        public static ParamStg OpenXMLStg(string file)
        {
            return new ParamStg(ParamStgNode.FromXml(XElement.Load(file), null), "xmlfile:" + Path.GetFullPath(file));
        }

        /// <summary>The tree under HKEY_CURRENT_USER\path, keys parted by '|' or '\'; null when the key is absent.</summary>
        public static ParamStg OpenRegistryStg(string path)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(path.Replace('|', '\\')))
            {
                if (key == null)
                    return null;
                return new ParamStg(ParamStgNode.FromRegistry(key, path, null), "registry:" + path);
            }
        }

        public object RAWSTG { get { return root; } }
        public object RawSTG { get { return root; } }
        public string StoragePath { get { return storagePath; } }

        public bool NavigateDown(string name)
        {
            ParamStgNode child = current.Find(name);
            if (child == null)
                return false;
            current = child;
            return true;
        }

        public void NavigateUp()
        {
            if (current != root)
                current = current.Parent;
        }

        public string[] GetSubStgs() { return current.Children.Select(c => c.Name).ToArray(); }
        public string[] GetValues() { return current.Values.Keys.ToArray(); }

        public string GetValue(string name, string defaultValue)
        {
            string value;
            return current.Values.TryGetValue(name, out value) ? value : defaultValue;
        }

        public int GetValue(string name, int defaultValue)
        {
            int value;
            return int.TryParse(GetValue(name, ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
        }

        public bool GetValue(string name, bool defaultValue)
        {
            bool value;
            return bool.TryParse(GetValue(name, ""), out value) ? value : defaultValue;
        }

        public void SetValue(string name, string value) { current.Values[name] = value; }

        public IHierarchicalParameterStg Clone(string name)
        {
            ParamStgNode child = current.Find(name);
            return child == null ? null : new ParamStg(child, storagePath);
        }
    }

    /// <summary>One node of a ParamStg tree; it is the storage's raw COM-style object.</summary>
    internal class ParamStgNode : IStructuredParameterStorageDN, IXmlStructuredParameterStorage2
    {
        internal readonly string Name;
        internal readonly ParamStgNode Parent;
        internal readonly Dictionary<string, string> Values = new Dictionary<string, string>();
        internal readonly List<ParamStgNode> Children = new List<ParamStgNode>();

        internal ParamStgNode(string name, ParamStgNode parent)
        {
            Name = name;
            Parent = parent;
        }

        internal ParamStgNode Find(string name) { return Children.Find(c => c.Name == name); }

        internal ParamStgNode FindOrAdd(string name)
        {
            ParamStgNode child = Find(name);
            if (child == null)
            {
                child = new ParamStgNode(name, this);
                Children.Add(child);
            }
            return child;
        }

        public void OpenKey_r(string bstrKeyName, out object ppIUnkKey) { ppIUnkKey = FindOrAdd(bstrKeyName); }

        public void SaveToXmlFileEx(string bstrPath, object vOptions, out string pbstrResult)
        {
            ToXml().Save(bstrPath);
            pbstrResult = "OK";
        }

        private XElement ToXml()
        {
            return new XElement("Key", new XAttribute("Name", Name),
                Values.Select(v => new XElement("Value", new XAttribute("Name", v.Key), v.Value)),
                Children.Select(c => c.ToXml()));
        }

        internal static ParamStgNode FromXml(XElement element, ParamStgNode parent)
        {
            ParamStgNode node = new ParamStgNode((string)element.Attribute("Name"), parent);
            foreach (XElement value in element.Elements("Value"))
                node.Values[(string)value.Attribute("Name")] = value.Value;
            foreach (XElement key in element.Elements("Key"))
                node.Children.Add(FromXml(key, node));
            return node;
        }

        internal static ParamStgNode FromRegistry(RegistryKey key, string name, ParamStgNode parent)
        {
            ParamStgNode node = new ParamStgNode(name, parent);
            foreach (string value in key.GetValueNames())
                node.Values[value] = System.Convert.ToString(key.GetValue(value), CultureInfo.InvariantCulture);
            foreach (string subKeyName in key.GetSubKeyNames())
                using (RegistryKey subKey = key.OpenSubKey(subKeyName))
                    node.Children.Add(FromRegistry(subKey, subKeyName, node));
            return node;
        }
    }
}
