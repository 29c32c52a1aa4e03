/*
 * Tests rdPluginSignedHelper, which copies between the host's rdServerObjects (the rdPlugin types
 * reached through the extern alias host) and the signed rdServerObjects a plugin works with.
 * NewHostObjects builds a host object around an rdPluginServer, GetServerObjects turns it into a
 * signed copy whose calls still reach that server, and SetServerObjects writes the copy's fields
 * back. One test uses a host type with only two fields, and another sets HttpContext.Current to
 * see where the constructor finds its request.
 */
extern alias host;

using System.Collections;
using System.IO;
using System.Web;
using rdPlugin;
using Xunit;
using HostObjects = host::rdPlugin.rdServerObjects;
using HostServer = host::rdPlugin.rdPluginServer;

namespace rdPluginSigned.Tests
{
    public class rdPluginSignedTests
    {
        private static HostObjects NewHostObjects(HostServer server)
        {
            // Name=World goes both into the server's request values, which ReplaceTokens reads,
            // and into PluginParameters, matching what the stub's Main does for each Name=Value
            // argument.
            server.RequestValues["Name"] = "World";
            HostObjects rdObjects = new HostObjects(server);
            rdObjects.CurrentDefinition = "Report.Main";
            rdObjects.PluginParameters = new Hashtable { { "Name", "World" } };
            return rdObjects;
        }

        [Fact]
        public void GetServerObjects_CopiesFieldsAndReachesTheServerThroughTheBridge()
        {
            HostServer server = new HostServer();
            rdServerObjects copy = rdPluginSignedHelper.GetServerObjects(NewHostObjects(server));

            Assert.Equal("Report.Main", copy.CurrentDefinition);
            Assert.Equal("World", copy.PluginParameters["Name"]);
            copy.AddDebugMessage("Event", "Object", "Value");
            // The stub joins the four parts with " | ", and the null MoreInfo becomes an empty
            // string, which leaves the trailing separator.
            Assert.Equal(new[] { "Event | Object | Value | " }, server.DebugMessages);
            // Other has no request value, so the stub leaves its token unchanged.
            Assert.Equal("Hi World @Request.Other~", copy.ReplaceTokens("Hi @Request.Name~ @Request.Other~"));
            // Same rather than Equal: the copy must hand back the server's own settings document.
            Assert.Same(server.SettingsDefinition, copy.SettingsDefinition);
        }

        [Fact]
        public void SetServerObjects_CopiesChangesBackAndKeepsTheServersInterface()
        {
            HostServer server = new HostServer();
            object rdObjects = NewHostObjects(server);
            rdServerObjects copy = rdPluginSignedHelper.GetServerObjects(rdObjects);
            copy.ResponseHtml = "<p>done</p>";
            copy.CurrentDefinition = "Report.Other";

            // rdObjects is passed by ref, so the cast below reads whatever object the helper
            // leaves in the variable.
            rdPluginSignedHelper.SetServerObjects(copy, ref rdObjects);

            HostObjects changed = (HostObjects)rdObjects;
            Assert.Equal("<p>done</p>", changed.ResponseHtml);
            Assert.Equal("Report.Other", changed.CurrentDefinition);
            // A new copy made from the returned object must still reach the same server. The list
            // holding only this message shows that the earlier get and set logged nothing.
            rdPluginSignedHelper.GetServerObjects(changed).AddDebugMessage("Again");
            Assert.Equal(new[] { "Again |  |  | " }, server.DebugMessages);
        }

        /// <summary>
        /// A host type with only two of the fields, used to check the copy against a host object
        /// that has fewer members.
        /// </summary>
        public class OlderServerObjects
        {
            public string CurrentDefinition;
            public string ResponseHtml;
        }

        [Fact]
        public void SetServerObjects_SkipsFieldsAnOlderServerLacks()
        {
            rdServerObjects copy = rdPluginSignedHelper.GetServerObjects(new OlderServerObjects { CurrentDefinition = "Old" });
            copy.ResponseHtml = "<p>old</p>";
            // OlderServerObjects has no CurrentDataFile, so this value has nowhere to go, and
            // SetServerObjects must not fail on it.
            copy.CurrentDataFile = "data.xml";
            object rdObjects = new OlderServerObjects();

            rdPluginSignedHelper.SetServerObjects(copy, ref rdObjects);

            // The target starts with null fields, so "Old" shows that CurrentDefinition set by
            // GetServerObjects is copied back too.
            Assert.Equal("Old", ((OlderServerObjects)rdObjects).CurrentDefinition);
            Assert.Equal("<p>old</p>", ((OlderServerObjects)rdObjects).ResponseHtml);
        }

        [Fact]
        public void Constructor_TakesTheRequestFromTheCurrentHttpContextOnly()
        {
            // There is no current HttpContext here, so both fields stay null, even with a null
            // interface.
            rdServerObjects outside = new rdServerObjects(null);
            Assert.Null(outside.Request);
            Assert.Null(outside.CurrentHttpContext);

            // A context whose query string is Name=World is made current for the constructor to
            // find. The finally block clears it so later tests run without a context.
            HttpContext context = new HttpContext(new HttpRequest("page.aspx", "http://localhost/page.aspx", "Name=World"), new HttpResponse(TextWriter.Null));
            HttpContext.Current = context;
            try
            {
                rdServerObjects objects = new rdServerObjects(null);
                Assert.Same(context, objects.CurrentHttpContext);
                Assert.Equal("World", objects.Request.QueryString["Name"]);
            }
            finally
            {
                HttpContext.Current = null;
            }
        }
    }
}
