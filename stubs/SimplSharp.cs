// Stand-in for the controller's device-driver SDK (Crestron.SimplSharp areas), written from the driver's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;

namespace Crestron.SimplSharp
{
	public static class ErrorLog
	{
		/// <summary>
		/// Writes to standard error here, where the SIMPL# ErrorLog writes to the controller's
		/// error log.
		/// </summary>
		public static void Error(string message)
		{
			Console.Error.WriteLine(message);
		}
	}

	public static class CrestronEthernetHelper
	{
		public enum ETHERNET_PARAMETER_TO_GET
		{
			GET_MAC_ADDRESS
		}

		// The MAC address of this machine's non-loopback adapter number adapter, "" when there is none.
		public static string GetEthernetParameter(ETHERNET_PARAMETER_TO_GET parameter, int adapter)
		{
			NetworkInterface[] adapters = NetworkInterface.GetAllNetworkInterfaces()
				.Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback).ToArray();
			if (adapter < 0 || adapter >= adapters.Length)
				return "";
			return string.Join(":", adapters[adapter].GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("x2")));
		}
	}
}

namespace Crestron.SimplSharp.CrestronIO
{
	public static class File
	{
		public static bool Exists(string path)
		{
			return System.IO.File.Exists(path);
		}

		public static void Delete(string path)
		{
			System.IO.File.Delete(path);
		}
	}

	public static class Directory
	{
		public static bool Exists(string path)
		{
			return System.IO.Directory.Exists(path);
		}

		public static void CreateDirectory(string path)
		{
			System.IO.Directory.CreateDirectory(path);
		}
	}

	public static class Path
	{
		public static string Combine(string first, string second)
		{
			return System.IO.Path.Combine(first, second);
		}
	}

	public class StreamReader : System.IO.StreamReader
	{
		public StreamReader(string path) : base(path)
		{
		}
	}

	public class StreamWriter : System.IO.StreamWriter
	{
		public StreamWriter(string path, bool append) : base(path, append)
		{
		}
	}
}

namespace Crestron.SimplSharp.CrestronXmlLinq
{
	public class XDocument
	{
		private readonly System.Xml.Linq.XDocument _document;

		private XDocument(System.Xml.Linq.XDocument document)
		{
			_document = document;
		}

		public static XDocument Parse(string text)
		{
			return new XDocument(System.Xml.Linq.XDocument.Parse(text));
		}

		public IEnumerable<XElement> Descendants(string name)
		{
			return _document.Descendants(name).Select(e => new XElement(e));
		}

		public override string ToString()
		{
			return _document.ToString();
		}
	}

	public class XElement
	{
		private readonly System.Xml.Linq.XElement _element;

		internal XElement(System.Xml.Linq.XElement element)
		{
			_element = element;
		}

		public XAttribute Attribute(string name)
		{
			System.Xml.Linq.XAttribute attribute = _element.Attribute(name);
			return attribute == null ? null : new XAttribute(attribute);
		}
	}

	public class XAttribute
	{
		private readonly System.Xml.Linq.XAttribute _attribute;

		internal XAttribute(System.Xml.Linq.XAttribute attribute)
		{
			_attribute = attribute;
		}

		public void SetValue(object value)
		{
			_attribute.SetValue(value);
		}
	}
}
