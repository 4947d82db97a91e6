/*
 * Edits an assembly binding redirect in a .NET application config file kept at a fixed path under
 * the local application data folder. Update loads the XML, finds the bindingRedirect for
 * System.Runtime.CompilerServices.Unsafe, sets its oldVersion and newVersion, then saves the file
 * back to the same path.
 */
using System;
using System.IO;
using System.Xml;

namespace myGPBuddyCleanupTool;

internal class ConfigUpdater
{
    private readonly string _configFilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        @"talnoVik\myGPBuddy\Bin\myGPBuddyV2.exe.config");

    internal void Update()
    {
        XmlDocument xmldoc = GetBuddyConfig();
        XmlNamespaceManager nsm = GetNamespaceManager(xmldoc);

        UpdateBindingDependencyVersion(xmldoc.DocumentElement, nsm,
            "System.Runtime.CompilerServices.Unsafe",
            new[] { ("oldVersion", "0.0.0.0-6.0.0.0"), ("newVersion", "6.0.0.0") });

        xmldoc.Save(_configFilePath);
    }

    /// <summary>
    /// Every step uses null propagation. If the assemblyIdentity, its parent dependentAssembly or
    /// the bindingRedirect is missing, no attribute is set and Update still saves the document.
    /// </summary>
    private static void UpdateBindingDependencyVersion(XmlNode? root, XmlNamespaceManager nsm,
        string assemblyName, (string, string)[] attrs)
    {
        XmlNode? assemblyIdentityNode = root?.SelectSingleNode(
            $"runtime//tns:assemblyBinding//tns:dependentAssembly//tns:assemblyIdentity[@name=\"{assemblyName}\"]",
            nsm);

        var bindingRedirectNode =
            assemblyIdentityNode?.ParentNode?.SelectSingleNode("tns:bindingRedirect", nsm);

        foreach ((string, string) attr in attrs)
            ((XmlElement?)bindingRedirectNode)?.SetAttribute(attr.Item1, attr.Item2);
    }

    private static XmlNamespaceManager GetNamespaceManager(XmlDocument doc)
    {
        XmlNamespaceManager xmlNamespaceManager = new(doc.NameTable);
        // assemblyBinding and its children live in this namespace, so XPath only matches them
        // through a bound prefix; runtime itself stays unprefixed.
        xmlNamespaceManager.AddNamespace("tns", "urn:schemas-microsoft-com:asm.v1");
        return xmlNamespaceManager;
    }
    
    private XmlDocument GetBuddyConfig()
    {
        XmlDocument xmlDoc = new() { XmlResolver = null };
        xmlDoc.Load(_configFilePath);

        return xmlDoc;
    }
}
