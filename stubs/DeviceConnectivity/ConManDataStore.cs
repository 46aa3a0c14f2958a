// Stand-in for the IDE's device-datastore assembly (Microsoft.VisualStudio.DeviceConnectivity),
// with only the members that WinCECPU's ConManHelper calls. The datastore is one plain XML file,
// datastore.xml, in the folder that Load gets:
//   <datastore>
//     <platform name="Windows CE">
//       <typeToArchitectureMap>
//         <property name="2577" value="ARMV4" protected="true" readonly="true" />
using System;
using System.Collections;
using System.IO;
using System.Xml;

namespace Microsoft.VisualStudio.DeviceConnectivity
{
	public interface IConManDataStore
	{
		void SetLocale(int locale);
		void Load(string folder);
		IPlatformContainer Platforms { get; }
		void Save();
	}

	public interface IPlatformContainer
	{
		IPlatform FindPlatformByInvariantName(string name);
	}

	public interface IPlatform
	{
		ITypeToArchitectureMap TypeToArchitectureMap { get; }
	}

	/// <summary>The processor types of a platform, each a property whose value is an architecture.</summary>
	public interface ITypeToArchitectureMap
	{
	}

	public interface INode
	{
		IEnumerable EnumeratePropertyNames();
		string FindProperty(string name);
		void AddProperty(string name, string value);
		void SetPropertyProtected(string name, bool value);
		void SetPropertyReadOnly(string name, bool value);
		/// <summary>Throws for a protected property.</summary>
		void RemoveProperty(string name);
	}

	public class ConManDataStore : IConManDataStore, IPlatformContainer
	{
		private XmlDocument m_document;
		private string m_file;

		/// <summary>The names in this datastore are invariant, so the locale changes nothing.</summary>
		public void SetLocale(int locale)
		{
		}

		/// <summary>Throws when the folder holds no datastore.</summary>
		public void Load(string folder)
		{
			m_file = Path.Combine(folder, "datastore.xml");
			m_document = new XmlDocument();
			m_document.Load(m_file);
		}

		public IPlatformContainer Platforms
		{
			get { return this; }
		}

		public IPlatform FindPlatformByInvariantName(string name)
		{
			XmlElement platform = Find(m_document.DocumentElement, "platform", name);
			return platform == null ? null : new PlatformNode(platform);
		}

		public void Save()
		{
			m_document.Save(m_file);
		}

		internal static XmlElement Find(XmlElement parent, string tag, string name)
		{
			foreach (XmlElement element in parent.GetElementsByTagName(tag))
			{
				if (element.GetAttribute("name") == name)
					return element;
			}
			return null;
		}
	}

	internal class PlatformNode : IPlatform, ITypeToArchitectureMap, INode
	{
		private XmlElement m_map;

		public PlatformNode(XmlElement platform)
		{
			m_map = platform["typeToArchitectureMap"];
		}

		public ITypeToArchitectureMap TypeToArchitectureMap
		{
			get { return this; }
		}

		public IEnumerable EnumeratePropertyNames()
		{
			ArrayList names = new ArrayList();
			foreach (XmlElement property in m_map.GetElementsByTagName("property"))
				names.Add(property.GetAttribute("name"));
			return names;
		}

		public string FindProperty(string name)
		{
			XmlElement property = ConManDataStore.Find(m_map, "property", name);
			return property == null ? null : property.GetAttribute("value");
		}

		public void AddProperty(string name, string value)
		{
			XmlElement property = ConManDataStore.Find(m_map, "property", name);
			if (property == null)
			{
				property = (XmlElement)m_map.AppendChild(m_map.OwnerDocument.CreateElement("property"));
				property.SetAttribute("name", name);
			}
			property.SetAttribute("value", value);
		}

		public void SetPropertyProtected(string name, bool value)
		{
			ConManDataStore.Find(m_map, "property", name).SetAttribute("protected", value ? "true" : "false");
		}

		public void SetPropertyReadOnly(string name, bool value)
		{
			ConManDataStore.Find(m_map, "property", name).SetAttribute("readonly", value ? "true" : "false");
		}

		public void RemoveProperty(string name)
		{
			XmlElement property = ConManDataStore.Find(m_map, "property", name);
			if (property.GetAttribute("protected") == "true")
				throw new InvalidOperationException("The property " + name + " is protected.");
			m_map.RemoveChild(property);
		}
	}
}
