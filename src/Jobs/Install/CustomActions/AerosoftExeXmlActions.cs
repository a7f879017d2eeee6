/*
 * Adds a launch entry named "Aerosoft VDGS Driver" to the simulator's exe.xml on install and
 * removes it on uninstall. Both directions find the file through GetPath. Install only runs for
 * the msfs and msfs24 simulators. It first tries to load the existing document and append one
 * Launch.Addon element built from the same data object used for a fresh file. If the file is
 * missing, or any step from load to save throws, a new document is serialized over the file in the
 * Windows-1252 code page.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Buildr.Proto.Protocols;
using Talmevik.Utilities;
using Saturn.Jobs.Install;
using Saturn.Jobs.Install.CustomActions.ExeXmlStructure;
using Saturn.Jobs.Uninstall;
using Saturn.Models;

namespace Saturn.Jobs.Install.CustomActions;


[ProductSelector(Slug = "aerosoft-vdgs-driver", InstallStage = InstallStage.PostInstall, UninstallStage = InstallStage.PostInstall)]
public class AerosoftExeXmlActions : IInstallAction
{
    public void OnInstall(InstallJob job)
    {
        Console.WriteLine($"aerosoft vdgs driver setup: Executing action.");
        // Any other simulator abbreviation returns before any file is touched; OnUninstall has no
        // such check.
        if (job.Simulator.Abbreviation != "msfs" && job.Simulator.Abbreviation != "msfs24"){
            Console.WriteLine($"aerosoft vdgs driver setup: Skipping setup of aerosoft vdgs driver as this isn't msfs simulator.");
            return;
        }

        // exe.xml files tends to reside in a file that can have some weird char sequence that is UTF-8 in XmlDocument def (which happens to be default encoding for .NET)
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

        var localappdataPath = GetPath(job.Simulator);
        if (localappdataPath == null){
			Console.WriteLine($"aerosoft vdgs driver setup: Couldn't find the path to for the exe.xml file.");
            return;
        }

        Console.WriteLine($"aerosoft vdgs driver setup: using path {localappdataPath}");

        if (File.Exists(localappdataPath))
        {
            
            var doc = new XmlDocument();
            try
            {
                doc.Load(localappdataPath);
                // The check runs before anything is built, so repeated installs leave a single
                // entry.
                if (DriverAddonExistsInDocument(doc))
                {
                    Console.WriteLine($"aerosoft vdgs driver setup: Driver already exists in document. Skipping");
                    return;
                }
                var sim = BuildDataObject(job);
                // The element is created through doc, so it belongs to that document and can be
                // appended to its root.
                var xmlElement = BuildLaunchAddonXmlElement(doc, sim.LaunchAddon);
                doc.DocumentElement.AppendChild(xmlElement);
                Console.WriteLine($"aerosoft vdgs driver setup: Appending driver launch.addon node to exe.xml file");
                doc.Save(localappdataPath);
                // This return keeps a successful in-place edit from falling through to the full
                // rewrite below.
                return;
            }
            catch
            {
                // An exception from load, lookup, append or save ends up here. The code below then
                // replaces the file with a document holding only the driver entry.
                Console.WriteLine($"aerosoft vdgs driver setup: exe.xml document is malformed. Replacing.");
            }
        }
        
        Console.WriteLine($"aerosoft vdgs driver setup: Writing exe.xml file to disk");
        var newDocument = BuildDataObject(job);
        // Echoes the same XML to standard output before the file is written.
        WriteToConsole(newDocument);

        // FileMode.Create truncates an existing file or creates a new one; GetPath only returns a
        // path whose folder exists.
        using var fileStream = File.Open(localappdataPath, FileMode.Create);
        WriteToStream(newDocument, fileStream);
    }

    private bool DriverAddonExistsInDocument(XmlDocument document)
    {
         
        // The XPath matches a Name element at any depth whose text equals the driver name exactly,
        // including case.
        var results = document.SelectSingleNode($"//Name[text()='Aerosoft VDGS Driver']");
        return results != null;
    }

    private XmlElement BuildLaunchAddonXmlElement(XmlDocument document, LaunchAddon data)
    {
        var launchAddonElement = document.CreateElement("Launch.Addon");
        var nameElement = document.CreateElement("Name");
        nameElement.InnerText = data.Name;
        var disabledElement = document.CreateElement("Disabled");
        disabledElement.InnerText = data.Disabled;
        var pathElement = document.CreateElement("Path");
        pathElement.InnerText = data.Path;
        
        launchAddonElement.AppendChild(nameElement);
        launchAddonElement.AppendChild(disabledElement);
        launchAddonElement.AppendChild(pathElement);

        return launchAddonElement;
    }

    private string? GetPath(Simulator simulator)
    {
        // Distinct drops repeated entries. Only the first path that is not skipped decides the
        // result: a missing folder gives null, otherwise the result is that folder plus exe.xml,
        // e.g. C:\Sim\Cfg\a.opt gives C:\Sim\Cfg\exe.xml.
        var paths = simulator.AddonConfigPaths.Distinct().ToList();
        foreach (var path in paths)
        {
            var localappdataPath = path ?? string.Empty;
            var pathRoot = Path.GetDirectoryName(localappdataPath) ?? string.Empty;
            // The folder name is compared case-insensitively against each of the two package
            // names.
            if (pathRoot.ToLower().Contains("KHAlpha_8wekyb3d8bbwe".ToLower()))
            {
                Console.WriteLine("aerosoft vdgs driver setup: skipping KHAlpha_8wekyb3d8bbwe");
                continue;
            }
            
            if (pathRoot.ToLower().Contains("FlightSimDisc_8wekyb3d8bbwe".ToLower()))
            {
                Console.WriteLine("aerosoft vdgs driver setup: skipping FlightSimDisc_8wekyb3d8bbwe");
                continue;
            }

            if (!Directory.Exists(pathRoot))
            {
                return null; // path not found
            }
            
            return Path.Combine(pathRoot, "exe.xml");
        }
        

        // Reached when the list is empty or every path was skipped.
        return default;
    }
    
    private SimBaseDocument BuildDataObject(InstallJob job)
    {

        // The same values feed the fresh-file serialization and, through LaunchAddon, the element
        // appended to an existing document.
        return new SimBaseDocument
        {
            Version = "1,0",
            Type = "SimConnect",
            Description = "Auto launch external applications on MSFS start",
            Filename = "exe.xml",
            Disabled = "False",
            LaunchAddon = new LaunchAddon
            {
                Name = "Aerosoft VDGS Driver",
                Disabled = "False",
                Path = BuildPath(job)
            }
        };
    }

    private string BuildPath(InstallJob job)
    {
        // For example, a simulator path of C:\Sim gives
        // C:\Sim\Community\aerosoft-vdgs-driver\aerosoft-vdgs-driver.exe.
        return Path.Combine(job.Simulator.Path, "Community", "aerosoft-vdgs-driver", "aerosoft-vdgs-driver.exe");
    }

    private void WriteToConsole(SimBaseDocument document)
    {   
        // On .NET Core, code page 1252 is only available after the provider registration in
        // OnInstall; without it GetEncoding throws.
        Encoding myEncoding = Encoding.GetEncoding(1252);
        XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
        XmlSerializer serializer = new XmlSerializer(typeof(SimBaseDocument));
        // An empty prefix and namespace stop XmlSerializer from adding the xsi and xsd namespace
        // declarations to the root.
        ns.Add("", "");

        var settings = new XmlWriterSettings()
        {
            Encoding = myEncoding,
            Indent = true
        };

        XmlWriter writer = XmlWriter.Create(Console.Out, settings);
        serializer.Serialize(writer, document, ns);
    }

    private void WriteToStream(SimBaseDocument document, Stream stream)
    {
        // These settings match WriteToConsole, so the console echo shows what is written to the
        // file.
        Encoding myEncoding = Encoding.GetEncoding(1252);
        XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
        XmlSerializer serializer = new XmlSerializer(typeof(SimBaseDocument));
        ns.Add("", "");

        var settings = new XmlWriterSettings()
        {
            Encoding = myEncoding,
            Indent = true
        };

        XmlWriter writer = XmlWriter.Create(stream, settings);
        serializer.Serialize(writer, document, ns);
    }
    
    public void OnUninstall(UninstallJob Job)
    {
    
       
        // Uses the same folder selection as install, so both directions edit the same exe.xml.
        var localappdataPath = GetPath(Job.Simulator);
        // A missing exe.xml holds no driver entry, so there is nothing to remove.
        if (localappdataPath == null || !File.Exists(localappdataPath)){
			Console.WriteLine($"aerosoft vdgs driver setup: Couldn't find the path to for the exe.xml file.");
            return;
        }
        
        // Registered before Load so that a file declaring a code-page encoding can be decoded.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var doc = new XmlDocument();
        // Unlike install, a malformed exe.xml throws here instead of being handled.
        doc.Load(localappdataPath);
        
        RemoveVdgs(doc);
        
        // The document is saved back even when no entry was removed.
        doc.Save(localappdataPath);
    }
    
    private static void RemoveVdgs(XmlDocument doc)
    {
        // The snapshot list lets RemoveChild run inside the loop without changing the collection
        // being enumerated.
        var items = doc.DocumentElement.ChildNodes.Cast<XmlNode>().ToList();
        foreach (var item in items)
        {
            // Only direct children of the root are examined, and their element name is compared
            // case-insensitively.
            if (item.Name.ToLower() != "launch.addon")
                continue;
            
            var childItems = item.ChildNodes.Cast<XmlNode>().ToList();
            // The first child named "name" (any case) is taken, but its text must match the driver
            // name exactly.
            var name = childItems.FirstOrDefault(q => q.Name.ToLower() == "name");

            if (name != null && name.InnerText == "Aerosoft VDGS Driver")
            {
                doc.DocumentElement.RemoveChild(item);
            }
        }
    }
}
