/*
 * Lets a plugin exchange request state with a host whose classes have the same names but come from
 * a different assembly, matching members by name through reflection.
 * rdPluginSignedHelper.GetServerObjects copies the host object's fields and settable properties
 * into a new rdServerObjects. Any non-null field whose type is in the rdPlugin namespace is
 * wrapped in an rdPluginBridge instead of being copied. Calls the plugin then makes through
 * rdServerObjects go to that bridge, which invokes the same-named members on the host's object by
 * reflection. SetServerObjects copies the plugin's changes back but leaves those interface fields
 * on the host untouched.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Web;
using System.Web.SessionState;
using System.Xml;


namespace rdPlugin
{

    /// <summary>
    /// Carries the request, session, definition and data that the host hands to a plugin, and
    /// forwards debug, settings and token calls to m_PluginInterface.
    /// </summary>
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
        /// <summary>
        /// Set by the second constructor, or by CopyFields when the instance comes from
        /// GetServerObjects; AddDebugMessage, SettingsDefinition and ReplaceTokens throw
        /// NullReferenceException while it is still null.
        /// </summary>
        private rdPluginInterface m_PluginInterface = default;

        /// <summary>
        /// Used by GetServerObjects, which then fills every field that has a same-named match on
        /// the host object by reflection.
        /// </summary>
        public rdServerObjects()
        {
        }

        public rdServerObjects(rdPluginInterface PluginInterface)
        {
            // HttpContext.Current is null when no ASP.NET request is being handled on this thread,
            // so the three web fields are set to null instead of being read from it.
            if (HttpContext.Current == null)
            {
                this.Session = null;
                this.Request = null;
                this.CurrentHttpContext = null;
            }
            else
            {
                this.Session = HttpContext.Current.Session;
                this.Request = HttpContext.Current.Request;
                this.CurrentHttpContext = HttpContext.Current;
            }
            this.m_PluginInterface = PluginInterface;
        }

        public void AddDebugMessage(string CurrentEvent = "", string ProgramObject = "", string ObjectValue = "", object MoreInfo = null)
        {
            this.m_PluginInterface.AddDebugMessage(CurrentEvent, ProgramObject, ObjectValue, MoreInfo);
        }

        public XmlDocument SettingsDefinition
        {
            get { return this.m_PluginInterface.SettingsDefinition; }
        }

        /// <summary>
        /// Passes every argument through unchanged, so these defaults only matter to callers that
        /// leave arguments out.
        /// </summary>
        public string ReplaceTokens(string sTokens, bool bDuplicateSingleQuotes = false, XmlElement eleDataLayerRow = null, bool bDuplicateBracketedQuotes = false, bool bAssumeNonQuotedAsNumeric = false, string[] TokenList = null, bool bSqlInjectionGuard = false)
        {
            return this.m_PluginInterface.ReplaceTokens(sTokens, bDuplicateSingleQuotes, eleDataLayerRow, bDuplicateBracketedQuotes, bAssumeNonQuotedAsNumeric, TokenList, bSqlInjectionGuard);
        }









        #region Not Implemented

        public bool BookmarkExists(ref string sFilePath)
        {
            return false;
        }

        public XmlDocument BookmarkLoad(ref string sFilePath)
        {
            return null;
        }

        public void BookmarkSaveAs(ref XmlDocument xDoc, ref string sFilePath, ref string userName)
        {
        }

        public void BookmarkSave(ref XmlDocument xDoc, ref string sFilePath)
        {
        }

        public bool IsUsingDb()
        {
            return false;
        }

        public XmlDocument BookmarkLoadAs(string userName)
        {
            return null;
        }
        #endregion // Not Implemented
    }

    /// <summary>
    /// Implements rdPluginInterface over an object of an unrelated type by calling its same-named
    /// members through reflection, looking each one up once and caching it.
    /// </summary>
    public class rdPluginBridge : rdPluginInterface
    {
        private object _unsignedBridge;
        private Type _unsignedType;
        private MethodInfo _addDebugMessage;
        private MethodInfo _replaceTokens;
        private PropertyInfo _settingsDefinition;

        /// <summary>
        /// Resolved from the wrapped object on first use and reused by the three lookups below.
        /// </summary>
        private Type UnsignedType
        {
            get
            {
                if (_unsignedType == null)
                {
                    _unsignedType = _unsignedBridge.GetType();
                }
                return _unsignedType;
            }
        }

        private MethodInfo miAddDebugMessage
        {
            get
            {
                if (_addDebugMessage == null)
                {
                    // Type.GetMethod with only a name finds public members only, and it throws
                    // AmbiguousMatchException if the wrapped type has more than one public
                    // AddDebugMessage overload.
                    _addDebugMessage = UnsignedType.GetMethod("AddDebugMessage");
                }
                return _addDebugMessage;
            }
        }

        private MethodInfo miReplaceTokens
        {
            get
            {
                if (_replaceTokens == null)
                {
                    _replaceTokens = UnsignedType.GetMethod("ReplaceTokens");
                }
                return _replaceTokens;
            }
        }

        private PropertyInfo piSettingsDefinition
        {
            get
            {
                if (_settingsDefinition == null)
                {
                    _settingsDefinition = UnsignedType.GetProperty("SettingsDefinition");
                }
                return _settingsDefinition;
            }
        }

        public rdPluginBridge(object unsignedPluginBridge)
        {
            _unsignedBridge = unsignedPluginBridge;
        }

        public void AddDebugMessage(string CurrentEvent = "", string ProgramObject = "", string ObjectValue = "", object MoreInfo = null)
        {
            // Reflection does not fill in optional defaults, so all four values are always passed,
            // in the order the target method declares them.
            object[] Parameters = new object[] { CurrentEvent, ProgramObject, ObjectValue, MoreInfo };
            miAddDebugMessage.Invoke(_unsignedBridge, Parameters);
        }

        public string ReplaceTokens(string sTokens, bool bDuplicateSingleQuotes = false, XmlElement eleDataLayerRow = null, bool bDuplicateBracketedQuotes = false, bool bAssumeNonQuotedAsNumeric = false, string[] TokenList = null, bool bSqlInjectionGuard = false)
        {
            object[] Parameters = new object[] { sTokens, bDuplicateSingleQuotes, eleDataLayerRow, bDuplicateBracketedQuotes, bAssumeNonQuotedAsNumeric, TokenList, bSqlInjectionGuard };
            // An exception thrown by the target method reaches the caller wrapped in a
            // TargetInvocationException.
            return (string)miReplaceTokens.Invoke(_unsignedBridge, Parameters);
        }

        public XmlDocument SettingsDefinition
        {
            // The null index argument fits because SettingsDefinition is a plain property, not an
            // indexer.
            get { return (XmlDocument)piSettingsDefinition.GetValue(_unsignedBridge, null); }
        }
    }

    public class rdPluginSignedHelper
    {
        /// <summary>
        /// NonPublic lets private members such as m_PluginInterface be matched by name, and
        /// Instance leaves static members out of the copy.
        /// </summary>
        private static BindingFlags bindingAttr = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        private static Assembly ThisAssembly = Assembly.GetExecutingAssembly();

        /// <summary>
        /// The result is built with the parameterless constructor, so its web fields hold only the
        /// values copied from the host, not values read from HttpContext.Current.
        /// </summary>
        public static rdServerObjects GetServerObjects(object rdObjects)
        {
            // Typed as object because CopyObject takes its target as ref object.
            object rdNewObjects = new rdServerObjects();
            CopyObject(rdObjects, ref rdNewObjects, true);
            return (rdServerObjects)rdNewObjects;
        }

        /// <summary>
        /// Because bIncludeBridge is false, the host keeps its own plugin interface object, while
        /// every other matching field, including null ones, overwrites the host's value.
        /// </summary>
        public static void SetServerObjects(rdServerObjects rdObjectsWithChanges, ref object rdObjects)
        {
            CopyObject(rdObjectsWithChanges, ref rdObjects, false);
        }

        private static bool TypeIsFromThisAssembly(Type objType)
        {
            return ThisAssembly.Equals(objType.Assembly);
        }

        private static void CopyObject(object source, ref object target, bool bIncludeBridge)
        {
            // Both types come from the runtime objects, so members are matched on the actual
            // classes rather than on declared types.
            Type sourceType = source.GetType();
            Type targetType = target.GetType();
            CopyFields(sourceType, source, targetType, target, bIncludeBridge);
            CopyProperties(sourceType, source, targetType, target);
        }


        private static void CopyFields(Type sourceType, object source, Type targetType, object target, bool bIncludeBridge)
        {
            FieldInfo[] sourceFields = sourceType.GetFields(bindingAttr);
            object sourceValue;
            FieldInfo targetField;
            object targetValue;

            foreach (FieldInfo sourceField in sourceFields)
            // We won't copy fields that don't exist in the target dll.
            {
                // Fields are matched by name only, and FieldInfo.SetValue throws ArgumentException
                // if the source value cannot be assigned to the target field's type.
                targetField = targetType.GetField(sourceField.Name, bindingAttr);
                if (targetField == null)
                {
                    // Don't try to copy because it couldn't have changed; old dll.
                    continue;
                }
                sourceValue = sourceField.GetValue(source);
                // A null source value is still written, so it clears the target field, including
                // an interface field.
                if (sourceValue == null)
                {
                    targetValue = null;
                }
                else if (sourceField.FieldType.Namespace.Equals("rdPlugin"))
                {
                    if (!bIncludeBridge)
                    {
                        continue;
                    }
                    else
                    {
                        // In addition, we give the unsigned dll objects that see only signed dlls, via the Bridge class object cast to this interface. The unsigned dll will reuse the signed objects that we copied from the host because we're providing a Bridge back to this assembly.
                        targetValue = new rdPluginBridge(sourceValue);
                    }
                }
                else
                {
                    // Values are shared by reference, not cloned, so the plugin and the host work
                    // on the same HttpRequest, XmlDocument and Hashtable instances.
                    targetValue = sourceValue;
                }
                targetField.SetValue(target, targetValue);
            }
        }


        private static void CopyProperties(Type sourceType, object source, Type targetType, object target)
        {
            // A single array is reused for every setter call, since each setter takes exactly one
            // argument.
            object[] parameters =new object[]{ null};
            MethodInfo mySetter;
            PropertyInfo prop;

            foreach (PropertyInfo srcProp in sourceType.GetProperties(bindingAttr))
            {
                prop = targetType.GetProperty(srcProp.Name, bindingAttr);
                if (prop == null)
                {
                    // this dll is newer than the target dll
                    continue;
                }

                // Properties with no setter at all are skipped; for example,
                // rdServerObjects.SettingsDefinition has only a getter, so it is never copied in
                // either direction.
                mySetter = prop.GetSetMethod();

                if (mySetter == null)
                {
                    mySetter = prop.GetSetMethod(true);
                    // the setter is private and the default arg is false.
                    if (mySetter == null)
                    {
                        continue;
                    }
                }
                // The value is read through the source property's getter, which may also be
                // non-public because bindingAttr includes NonPublic.
                parameters[0] = srcProp.GetValue(source, null);
                mySetter.Invoke(target, parameters);
            }
        }
    }

    /// <summary>
    /// The contract shared by both sides: rdServerObjects forwards to it and rdPluginBridge fulfils
    /// it by reflection, so the host's object must expose public members with these names.
    /// </summary>
    public interface rdPluginInterface
    {
        void AddDebugMessage(string CurrentEvent = "", string ProgramObject = "", string ObjectValue = "", object MoreInfo = null);
        XmlDocument SettingsDefinition { get; }
        string ReplaceTokens(string sTokens, bool bDuplicateSingleQuotes = false, XmlElement eleDataLayerRow = null, bool bDuplicateBracketedQuotes = false, bool bAssumeNonQuotedAsNumeric = false, string[] TokenList = null, bool bSqlInjectionGuard = false);
    }
}
