using rdPlugin;

namespace rdPluginExample
{
    /// <summary>
    /// A plugin that the report server calls with its own rdServerObjects: it greets the request's
    /// Name and hands the page back to the server.
    /// </summary>
    public class Greeting
    {
        public void Run(ref object rdObjects)
        {
            rdServerObjects serverObjects = rdPluginSignedHelper.GetServerObjects(rdObjects);
            serverObjects.AddDebugMessage("Greeting", "Run", serverObjects.CurrentDefinition);
            string culture = serverObjects.SettingsDefinition.SelectSingleNode("//@DefaultCulture").Value;
            serverObjects.ResponseHtml = serverObjects.ReplaceTokens("<p>Hello, @Request.Name~! (report " + serverObjects.CurrentDefinition + ", culture " + culture + ")</p>");
            rdPluginSignedHelper.SetServerObjects(serverObjects, ref rdObjects);
        }
    }
}
