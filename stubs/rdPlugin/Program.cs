// A plain stand-in for the report server that loads rdPlugin plugins: it is not the server, only
// the unsigned rdPlugin types it hands a plugin and its plugin call, so that a plugin built on
// rdPluginSigned can be run here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.SessionState;
using System.Xml;

namespace rdPlugin
{
    public interface rdPluginInterface
    {
        void AddDebugMessage(string CurrentEvent = "", string ProgramObject = "", string ObjectValue = "", object MoreInfo = null);
        XmlDocument SettingsDefinition { get; }
        string ReplaceTokens(string sTokens, bool bDuplicateSingleQuotes = false, XmlElement eleDataLayerRow = null, bool bDuplicateBracketedQuotes = false, bool bAssumeNonQuotedAsNumeric = false, string[] TokenList = null, bool bSqlInjectionGuard = false);
    }

    /// <summary>
    /// The server's side of a plugin's calls: it keeps the debug messages, holds the settings and
    /// replaces @Request.Name~ tokens with the request's values.
    /// </summary>
    public class rdPluginServer : rdPluginInterface
    {
        public List<string> DebugMessages = new List<string>();
        public NameValueCollection RequestValues = new NameValueCollection();
        private XmlDocument m_Settings = new XmlDocument();

        public rdPluginServer()
        {
            m_Settings.LoadXml("<Setting><Globalization DefaultCulture=\"en-US\" /></Setting>");
        }

        public void AddDebugMessage(string CurrentEvent = "", string ProgramObject = "", string ObjectValue = "", object MoreInfo = null)
        {
            DebugMessages.Add(string.Join(" | ", CurrentEvent, ProgramObject, ObjectValue, MoreInfo));
        }

        public XmlDocument SettingsDefinition
        {
            get { return m_Settings; }
        }

        public string ReplaceTokens(string sTokens, bool bDuplicateSingleQuotes = false, XmlElement eleDataLayerRow = null, bool bDuplicateBracketedQuotes = false, bool bAssumeNonQuotedAsNumeric = false, string[] TokenList = null, bool bSqlInjectionGuard = false)
        {
            return Regex.Replace(sTokens, @"@Request\.(\w+)~", m => RequestValues[m.Groups[1].Value] ?? m.Value);
        }
    }

    public class rdServerObjects
    {
        public HttpSessionState Session;
        public HttpRequest Request;
        public HttpContext CurrentHttpContext;
        public string CurrentDefinition;
        public XmlElement CurrentElement;
        public XmlDocument CurrentData;
        public string CurrentDataFile;
        public string ReturnedDataFile;
        public Hashtable PluginParameters;
        public string ResponseHtml;
        private rdPluginInterface m_PluginInterface;

        public rdServerObjects(rdPluginInterface PluginInterface)
        {
            m_PluginInterface = PluginInterface;
        }
    }

    public static class Program
    {
        /// <summary>rdPlugin.exe &lt;plugin.dll&gt; &lt;Class&gt; &lt;Method&gt; [Name=Value ...]</summary>
        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: rdPlugin.exe <plugin.dll> <Class> <Method> [Name=Value ...]");
                return 2;
            }
            rdPluginServer server = new rdPluginServer();
            rdServerObjects rdObjects = new rdServerObjects(server);
            rdObjects.CurrentDefinition = "Default";
            rdObjects.PluginParameters = new Hashtable();
            for (int i = 3; i < args.Length; i++)
            {
                string[] pair = args[i].Split(new[] { '=' }, 2);
                string value = pair.Length > 1 ? pair[1] : "";
                server.RequestValues[pair[0]] = value;
                rdObjects.PluginParameters[pair[0]] = value;
            }

            Type pluginType = Assembly.LoadFrom(args[0]).GetType(args[1], true);
            object[] arguments = new object[] { rdObjects };
            pluginType.GetMethod(args[2]).Invoke(Activator.CreateInstance(pluginType), arguments);

            Console.WriteLine(rdObjects.ResponseHtml);
            foreach (string message in server.DebugMessages)
            {
                Console.WriteLine("Debug: " + message);
            }
            return 0;
        }
    }
}
