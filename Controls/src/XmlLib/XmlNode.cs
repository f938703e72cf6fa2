using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using Common;

namespace XmlLib
{
	/// <summary>
	/// The project's XML node: an element with its attributes, text and child elements, or a
	/// document node holding the top element. Server messages, scripts, preferences and setup
	/// files are all read and written through it.
	/// </summary>
	public class XmlNode : IEnumerable<XmlNode>, IDisposable
	{
		/// <summary>
		/// A list of child nodes.
		/// </summary>
		public class NodeList : List<XmlNode>
		{
		}

		public string Name { get; private set; }

		/// <summary>
		/// The element's own text; never null.
		/// </summary>
		public string Text
		{
			get { return _Text ?? ""; }
			set { _Text = value; }
		}
		private string _Text;

		/// <summary>
		/// The attributes by name. Reading a missing one through this map gives "".
		/// </summary>
		public StringMap Attrs { get; private set; }

		public NodeList Children { get; private set; }

		private XmlNode Parent;

		/// <summary>
		/// True for the node that Restore returns for a whole file: its children are the file's
		/// top elements.
		/// </summary>
		public bool IsDocument { get; private set; }

		/// <summary>
		/// The name of the file a top node was restored from, else null.
		/// </summary>
		public string Filename { get; set; }

		/// <summary>
		/// An empty element named <paramref name="name_or_xml"/>, or, when the text is XML, its
		/// top element.
		/// </summary>
		public XmlNode(string name_or_xml) : this(name_or_xml, null, false)
		{
		}

		public XmlNode(string name_or_xml, string text) : this(name_or_xml, text, false)
		{
		}

		/// <summary>
		/// XML text is parsed: the result is its top element, or with <paramref name="document"/>
		/// a document node holding it. Other text names a new element with the given text.
		/// </summary>
		public XmlNode(string name_or_xml, string text, bool document)
		{
			Attrs = new StringMap();
			Children = new NodeList();
			if (IsXmlText(name_or_xml))
			{
				XmlNode parsed = Parse(name_or_xml);
				if (!document)
				{
					parsed = parsed.FirstElement();
				}
				Adopt(parsed);
			}
			else
			{
				Name = name_or_xml;
				Text = text;
				IsDocument = document;
			}
		}

		private XmlNode(string name, XmlNode parent)
		{
			Name = name;
			Parent = parent;
			Attrs = new StringMap();
			Children = new NodeList();
		}

		public void Dispose()
		{
			Children.Clear();
			Attrs.Clear();
		}

		#region Attributes

		/// <summary>
		/// The attribute's value, or "" when it is missing. Setting null removes it.
		/// </summary>
		public string this[string name]
		{
			get { return Str(name); }
			set
			{
				if (value == null)
				{
					Attrs.Remove(name);
				}
				else
				{
					((Dictionary<string, string>)Attrs)[name] = value;
				}
			}
		}

		public string Str(string name, string def = "")
		{
			string value;
			return Attrs.TryGetValue(name, out value) ? value : def;
		}

		public int Int(string name, int def = 0)
		{
			int value;
			string s = this[name];
			if (s != null && int.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
			{
				return value;
			}
			return def;
		}

		public double Real(string name, double def = 0.0)
		{
			double value;
			string s = this[name];
			if (s != null && double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
			{
				return value;
			}
			return def;
		}

		/// <summary>
		/// "1" and "true" are true, "0" and "false" false (any case); other numbers are true when
		/// not zero; anything else gives <paramref name="def"/>.
		/// </summary>
		public bool Bool(string name, bool def = false)
		{
			return ParseBool(this[name], def, false);
		}

		/// <summary>
		/// As Bool, and also "yes"/"no".
		/// </summary>
		public bool BoolYesNo(string name, bool def = false)
		{
			return ParseBool(this[name], def, true);
		}

		private static bool ParseBool(string s, bool def, bool yes_no)
		{
			if (s == null)
			{
				return def;
			}
			s = s.Trim();
			if (s.Equals("true", StringComparison.OrdinalIgnoreCase) || (yes_no && s.Equals("yes", StringComparison.OrdinalIgnoreCase)))
			{
				return true;
			}
			if (s.Equals("false", StringComparison.OrdinalIgnoreCase) || (yes_no && s.Equals("no", StringComparison.OrdinalIgnoreCase)))
			{
				return false;
			}
			int value;
			if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
			{
				return value != 0;
			}
			return def;
		}

		public void Set(string name, string value)
		{
			this[name] = value;
		}

		public void Set(string name, int value)
		{
			this[name] = value.ToString(CultureInfo.InvariantCulture);
		}

		public void Set(string name, bool value)
		{
			this[name] = value ? "1" : "0";
		}

		#endregion

		#region Children

		public XmlNode AddChild(string name, string text = null)
		{
			XmlNode child = new XmlNode(name, this);
			child.Text = text;
			Children.Add(child);
			return child;
		}

		/// <summary>
		/// The <paramref name="index"/>-th child named <paramref name="name"/>, or null.
		/// </summary>
		public XmlNode Child(string name, int index = 0)
		{
			foreach (XmlNode child in Children)
			{
				if (child.Name.Equals(name) && index-- == 0)
				{
					return child;
				}
			}
			return null;
		}

		public NodeList GetChildren(string name)
		{
			NodeList list = new NodeList();
			foreach (XmlNode child in Children)
			{
				if (child.Name.Equals(name))
				{
					list.Add(child);
				}
			}
			return list;
		}

		public void DeleteChild(int index)
		{
			Children[index].Parent = null;
			Children.RemoveAt(index);
		}

		public IEnumerator<XmlNode> GetEnumerator()
		{
			return Children.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return Children.GetEnumerator();
		}

		public XmlNode GetTop()
		{
			XmlNode node = this;
			while (node.Parent != null)
			{
				node = node.Parent;
			}
			return node;
		}

		/// <summary>
		/// Where this element lies in its file, as "/NAME[i]/..." from the top element, i counting
		/// the earlier siblings of the same name. It stays the same while the file does.
		/// </summary>
		public string GetPath()
		{
			if (Parent == null || IsDocument || Parent.IsDocument)
			{
				return IsDocument ? "" : "/" + Name;
			}
			int index = 0;
			foreach (XmlNode sibling in Parent.Children)
			{
				if (sibling == this)
				{
					break;
				}
				if (sibling.Name.Equals(Name))
				{
					index++;
				}
			}
			return Parent.GetPath() + "/" + Name + "[" + index.ToString(CultureInfo.InvariantCulture) + "]";
		}

		/// <summary>
		/// The texts of the MESSAGE children (any case), one a line; without any, the node's own
		/// text.
		/// </summary>
		public string GetMessages()
		{
			StringBuilder sb = new StringBuilder();
			foreach (XmlNode child in Children)
			{
				if (child.Name.Equals("MESSAGE", StringComparison.OrdinalIgnoreCase) && child.Text.Length > 0)
				{
					if (sb.Length > 0)
					{
						sb.Append("\r\n");
					}
					sb.Append(child.Text);
				}
			}
			return sb.Length > 0 ? sb.ToString() : Text;
		}

		#endregion

		#region Reading

		public static XmlNode Restore(string path, bool as_document = true)
		{
			XmlNode node = Parse(File.ReadAllText(path));
			if (!as_document)
			{
				node = node.FirstElement();
			}
			node.Filename = Path.GetFileName(path);
			return node;
		}

		private static bool IsXmlText(string s)
		{
			if (s == null)
			{
				return false;
			}
			string t = s.TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
			return t.StartsWith("<");
		}

		private XmlNode FirstElement()
		{
			if (Children.Count == 0)
			{
				throw new XmlException("The XML has no element");
			}
			XmlNode top = Children[0];
			top.Parent = null;
			return top;
		}

		private void Adopt(XmlNode parsed)
		{
			Name = parsed.Name;
			_Text = parsed._Text;
			IsDocument = parsed.IsDocument;
			Attrs = parsed.Attrs;
			Children = parsed.Children;
			foreach (XmlNode child in Children)
			{
				child.Parent = this;
			}
		}

		/// <summary>
		/// Parses XML text into a document node. Whitespace between child elements is dropped;
		/// the text of an element without children is kept as it is.
		/// </summary>
		private static XmlNode Parse(string xml)
		{
			XmlReaderSettings settings = new XmlReaderSettings();
			settings.DtdProcessing = DtdProcessing.Ignore;
			settings.XmlResolver = null;
			settings.CheckCharacters = false;
			settings.IgnoreComments = true;
			settings.IgnoreProcessingInstructions = true;
			settings.ConformanceLevel = ConformanceLevel.Auto;

			XmlNode doc = new XmlNode(null, (XmlNode)null);
			doc.IsDocument = true;
			XmlNode current = doc;
			Stack<StringBuilder> texts = new Stack<StringBuilder>();
			texts.Push(new StringBuilder());

			using (StringReader sr = new StringReader(xml))
			using (XmlReader reader = XmlReader.Create(sr, settings))
			{
				while (reader.Read())
				{
					switch (reader.NodeType)
					{
					case XmlNodeType.Element:
						XmlNode element = current.AddChild(reader.Name);
						bool empty = reader.IsEmptyElement;
						if (reader.MoveToFirstAttribute())
						{
							do
							{
								element[reader.Name] = reader.Value;
							} while (reader.MoveToNextAttribute());
							reader.MoveToElement();
						}
						if (!empty)
						{
							current = element;
							texts.Push(new StringBuilder());
						}
						break;

					case XmlNodeType.EndElement:
						current.EndText(texts.Pop());
						current = current.Parent;
						break;

					case XmlNodeType.Text:
					case XmlNodeType.CDATA:
					case XmlNodeType.Whitespace:
					case XmlNodeType.SignificantWhitespace:
						texts.Peek().Append(reader.Value);
						break;
					}
				}
			}
			return doc;
		}

		private void EndText(StringBuilder text)
		{
			string s = text.ToString();
			if (Children.Count > 0 && s.Trim().Length == 0)
			{
				s = "";
			}
			_Text = s;
		}

		#endregion

		#region Writing

		/// <summary>
		/// The node as XML text; <paramref name="formatted"/> indents child elements a line each.
		/// A document node gives its top elements.
		/// </summary>
		public string Xml(bool formatted = false)
		{
			StringBuilder sb = new StringBuilder();
			Write(sb, formatted, 0);
			return sb.ToString();
		}

		/// <summary>
		/// Writes the node to a UTF-8 file with an XML declaration.
		/// </summary>
		public void Save(string path, bool formatted = false)
		{
			string xml = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + (formatted ? "\r\n" : "") + Xml(formatted);
			File.WriteAllText(path, xml, new UTF8Encoding(false));
		}

		private void Write(StringBuilder sb, bool formatted, int depth)
		{
			if (IsDocument || Name == null)
			{
				foreach (XmlNode child in Children)
				{
					child.Write(sb, formatted, depth);
					if (formatted)
					{
						sb.Append("\r\n");
					}
				}
				return;
			}

			sb.Append('<').Append(Name);
			foreach (KeyValuePair<string, string> attr in Attrs)
			{
				sb.Append(' ').Append(attr.Key).Append("=\"");
				Escape(sb, attr.Value, true);
				sb.Append('"');
			}
			if (Children.Count == 0 && string.IsNullOrEmpty(_Text))
			{
				sb.Append("/>");
				return;
			}
			sb.Append('>');
			Escape(sb, _Text, false);
			foreach (XmlNode child in Children)
			{
				if (formatted)
				{
					sb.Append("\r\n").Append('\t', depth + 1);
				}
				child.Write(sb, formatted, depth + 1);
			}
			if (formatted && Children.Count > 0)
			{
				sb.Append("\r\n").Append('\t', depth);
			}
			sb.Append("</").Append(Name).Append('>');
		}

		/// <summary>
		/// Escapes markup, CR (so CR LF survives a reading), control characters, and in
		/// attributes also LF, tab and quotes.
		/// </summary>
		private static void Escape(StringBuilder sb, string s, bool attribute)
		{
			if (s == null)
			{
				return;
			}
			foreach (char c in s)
			{
				switch (c)
				{
				case '&': sb.Append("&amp;"); break;
				case '<': sb.Append("&lt;"); break;
				case '>': sb.Append("&gt;"); break;
				case '"':
					if (attribute) sb.Append("&quot;"); else sb.Append(c);
					break;
				case '\n':
				case '\t':
					if (attribute) sb.Append("&#").Append((int)c).Append(';'); else sb.Append(c);
					break;
				default:
					if (c < ' ')
					{
						sb.Append("&#").Append((int)c).Append(';');
					}
					else
					{
						sb.Append(c);
					}
					break;
				}
			}
		}

		#endregion

		#region Hex

		public static string BytesToHex(byte[] data)
		{
			return data == null ? "" : Convert.ToHexString(data);
		}

		public static byte[] HexToBytes(string hex)
		{
			return string.IsNullOrEmpty(hex) ? new byte[0] : Convert.FromHexString(hex.Trim());
		}

		/// <summary>
		/// The value of a hex number, or 0 when the text is not one.
		/// </summary>
		public static int HexToInt(string hex)
		{
			int value;
			return int.TryParse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out value) ? value : 0;
		}

		#endregion
	}
}
