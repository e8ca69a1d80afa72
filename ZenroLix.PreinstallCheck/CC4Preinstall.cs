/*
 * Runs a preinstall check described by an XML file. Evaluator loads the file, resolves module
 * types from their type names, and collects error messages by code. It then builds a tree of
 * Condition objects from the root condition element. Each Condition binds by reflection to a
 * method taking (Object, Dictionary<String, String>) on its module type, or on Implementation by
 * default, and Evaluate calls that method with the condition and its params. Throughout, 0 means
 * the check passed and any other value is an error code, and the outcome is written under a
 * per-product registry key.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Xml;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ZenroLix.PreinstallCheck
{
	internal class Implementation
	{
		/// <summary>
		/// Returns 0 at the first child that passes; otherwise it returns the last child's code.
		/// With no children it returns 0. For example, children returning 1 then 0 give 0.
		/// </summary>
		public int or(Object condition, Dictionary<String, String> @params)
		{
			Condition c = (Condition)condition;

			int result = 0;
			foreach (Condition child in c.Children)
			{
				result = child.Evaluate();
				if (result == 0) break;
			}

			return result;
		}

		/// <summary>
		/// Stops at the first child with a nonzero code and returns that code; all passing, or no
		/// children, gives 0.
		/// </summary>
		public int and(Object condition, Dictionary<String, String> @params)
		{
			Condition c = (Condition)condition;

			int result = 0;
			foreach (Condition child in c.Children)
			{
				result = child.Evaluate();
				if (result != 0) break;
			}

			return result;
		}

		/// <summary>
		/// Needs exactly one child, else 1. A failing child gives 0; a passing child gives that
		/// child's own returnOnFailure param, parsed from its string, or 2.
		/// </summary>
		public int not(Object condition, Dictionary<String, String> @params)
		{
			Condition c = (Condition)condition;

			if (c.Children.Count != 1)
			{
				return 1;
			}

			return (c.Children[0].Evaluate() != 0 ? 0 : Convert.ToInt32(c.Children[0].GetProperty("returnOnFailure", 2)));
		}

		/// <summary>
		/// The key must be a full path starting with a hive name, as Registry.GetValue expects. A
		/// missing key or value gives returnOnFailure or 2, and a mismatch gives returnOnFailure or
		/// 1. Any exception, including absent key, value or expected params, gives returnOnFailure
		/// or 3.
		/// </summary>
		public int CompareRegString(Object condition, Dictionary<String, String> @params)
		{
			try
			{
				String key = @params["key"];
				String value = @params["value"];

				Debug.WriteLine("Key=" + key + ", Value=" + value);

				// The default is null, so a missing value is read the same way as a missing key.
				Object result = Registry.GetValue(key, value, null);
				if (result == null)
				{
					return (@params.ContainsKey("returnOnFailure") ? int.Parse(@params["returnOnFailure"]) : 2);
				}

				Debug.WriteLine("Data=" + result.ToString());

				// String.Compare here is case-sensitive, so "ABC" and "abc" count as a mismatch.
				if (String.Compare(Convert.ToString(result), @params["expected"]) != 0)
				{
					return (@params.ContainsKey("returnOnFailure") ? int.Parse(@params["returnOnFailure"]) : 1);
				}

				return 0;
			}
			catch (Exception)
			{
				return (@params.ContainsKey("returnOnFailure") ? int.Parse(@params["returnOnFailure"]) : 3);
			}
		}

		public int CompareRegInt(Object condition, Dictionary<String, String> @params)
		{
			try
			{
				String key = @params["key"];
				String value = @params["value"];

				Debug.WriteLine("Key=" + key + ", Value=" + value);

				Object result = Registry.GetValue(key, value, null);
				if (result == null)
				{
					return (@params.ContainsKey("returnOnFailure") ? int.Parse(@params["returnOnFailure"]) : 2);
				}

				Debug.WriteLine("Data=" + result.ToString());

				// Both sides go through Convert.ToInt32, so non-numeric data throws and lands in
				// the catch, whose default here is 2.
				if (Convert.ToInt32(@params["expected"]) != Convert.ToInt32(result))
				{
					return (@params.ContainsKey("returnOnFailure") ? int.Parse(@params["returnOnFailure"]) : 1);
				}

				return 0;
			}
			catch (Exception)
			{
				return (@params.ContainsKey("returnOnFailure") ? int.Parse(@params["returnOnFailure"]) : 2);
			}
		}
	}

	internal class Condition
	{
		private MethodInfo _method;
		private object _instance;
		private List<Condition> _children;
		private Dictionary<String, String> _parameters;

		/// <summary>
		/// The method must match the two-parameter signature exactly; if none matches, _method
		/// stays null and Evaluate returns -2.
		/// </summary>
		public Condition(Type module, String name)
		{
			_instance = module.Assembly.CreateInstance(module.FullName);

			Type[] parameters = { typeof(Object), typeof(Dictionary<String, String>) };
			_method = module.GetMethod(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null, CallingConventions.Any, parameters, null);

			_children = new List<Condition>();

			_parameters = new Dictionary<String, String>();
		}

		public static Condition CreateFromXml(XmlElement e, Dictionary<String, Type> modules)
		{
			// A ref attribute picks the module type by id, and an unknown id throws; without ref
			// the method is looked up on Implementation.
			Condition c = (e.Attributes["ref"] == null ? new Condition(typeof(Implementation), e.Attributes["name"].Value) : new Condition(modules[e.Attributes["ref"].Value], e.Attributes["name"].Value));

			// Only direct child condition elements that have a name are built, recursively.
			foreach (XmlElement child in e.SelectNodes("./condition[@name]"))
			{
				c._children.Add(CreateFromXml(child, modules));
			}

			foreach (XmlElement param in e.SelectNodes("./param[@name]"))
			{
				String name = param.Attributes["name"].Value;
				XmlNode node = param.Attributes["value"];
				String value = (node == null ? String.Empty : node.Value);

				// A repeated param name keeps the last value, and a param with no value attribute
				// maps to an empty string.
				if (c._parameters.ContainsKey(name))
				{
					c._parameters[name] = value;
				}
				else
				{
					c._parameters.Add(name, value);
				}
			}

            return c;
		}

		/// <summary>
		/// Returns -2 when no method was bound and -1 when no instance exists; otherwise it returns
		/// the invoked method's result.
		/// </summary>
		public int Evaluate()
		{
			if (_method != null)
			{
                Object[] parameters = { this, _parameters };

				if (_instance == null)
				{
					return -1;
				}

				return (int)_method.Invoke(_instance, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null, parameters, null);
			}
			else
			{
				return -2;
			}
		}

		/// <summary>
		/// Stored params are strings, so callers convert the result themselves.
		/// </summary>
		public Object GetProperty(String key, Object defaultValue)
		{
			return (_parameters.ContainsKey(key) ? _parameters[key] : defaultValue);
		}

        public IList<Condition> Children
        {
            get { return _children; }
        }
	}

	/// <summary>
	/// The tables live on the instance, so repeated Evaluate calls add to and overwrite earlier
	/// modules and messages.
	/// </summary>
	internal class Evaluator
	{
		private Dictionary<String, Type> _modules;
		private Dictionary<int, String> _messages;

		public Evaluator()
		{
			_messages = new Dictionary<int,string>();
			_modules = new Dictionary<String, Type>();
		}

		public int Evaluate(String filename)
		{
			try
			{
				XmlDocument doc = new XmlDocument();
				doc.Load(filename);

				XmlNode node = doc.SelectSingleNode("/preinstall/@product");

				foreach (XmlElement module in doc.SelectNodes("/preinstall/modules/module[@id and @type]"))
				{
					// Part 0 is the class name, and parts 1 to 4 are rejoined as the assembly
					// name; fewer than five comma-separated parts throws and is caught below.
					String[] split = module.Attributes["type"].Value.Split(',');

					String clazz = split[0].Trim();

					String assembly = split[1] + "," + split[2] + "," + split[3] + "," + split[4];

					Assembly a = Assembly.Load(assembly);
					Type t = a.GetType(clazz, false, true);
					if (_modules.ContainsKey(module.Attributes["id"].Value))
					{
						_modules[module.Attributes["id"].Value] = t;
					}
					else
					{
						_modules.Add(module.Attributes["id"].Value, t);
					}
				}

				foreach (XmlElement message in doc.SelectNodes("/preinstall/messages/message[@errorCode and @message]"))
				{
					XmlNode errorCode = message.Attributes["errorCode"];
					if (errorCode == null) continue;

					int code = int.Parse(errorCode.Value);

					if (_messages.ContainsKey(code))
					{
						_messages[code] = message.Attributes["message"].Value;
					}
					else
					{
						_messages.Add(code, message.Attributes["message"].Value);
					}
				}

				XmlElement condition = (XmlElement)doc.SelectSingleNode("/preinstall/condition[@name]");
				Condition c = Condition.CreateFromXml(condition, _modules);
				int result = c.Evaluate();

				// A failure stores Succeeded as 0 plus an Abort Reason, taken from the message
				// table or built from the code.
				if (result != 0)
				{
					String message = (_messages.ContainsKey(result) ? _messages[result] : String.Format("PreInstall check failed due to error code {0}", result));

					Registry.SetValue(String.Format("HKEY_LOCAL_MACHINE\\SOFTWARE\\Northwind Education\\Installation\\Products\\{0}", node.Value), "Succeeded", 0, RegistryValueKind.DWord);
					Registry.SetValue(String.Format("HKEY_LOCAL_MACHINE\\SOFTWARE\\Northwind Education\\Installation\\Products\\{0}", node.Value), "Abort Reason", message, RegistryValueKind.String);
				}
				else
				{
					// Success stores -1 as a DWORD.
					Registry.SetValue(String.Format("HKEY_LOCAL_MACHINE\\SOFTWARE\\Northwind Education\\Installation\\Products\\{0}", node.Value), "Succeeded", -1, RegistryValueKind.DWord);
				}

				// Returns 0 on every path, even after an exception is shown, so the result is
				// reported only through the registry.
				return 0;
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.ToString(), "PreInstall Check", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return 0;
			}
		}
	}
}
