/*
 * The XAML type information the XAML compiler would generate for App. The window is built in code
 * and declares no XAML types of its own, so every lookup is handed on to WinUI's controls provider.
 */
using Microsoft.UI.Xaml.Markup;

namespace VelsaRel.VelsaRel_XamlTypeInfo;

public sealed partial class XamlMetaDataProvider : IXamlMetadataProvider
{
    private readonly Microsoft.UI.Xaml.XamlTypeInfo.XamlControlsXamlMetaDataProvider controls = new();

    public IXamlType GetXamlType(Type type) => controls.GetXamlType(type);

    public IXamlType GetXamlType(string fullName) => controls.GetXamlType(fullName);

    public XmlnsDefinition[] GetXmlnsDefinitions() => controls.GetXmlnsDefinitions();
}
