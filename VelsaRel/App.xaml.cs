using System;
using System.IO;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppLifecycle;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;
using System.CodeDom.Compiler;

namespace VelsaRel;

public class App : Application, Microsoft.UI.Xaml.Markup.IXamlMetadataProvider
{
    /// <summary>
    /// Initializes the singleton application object.  This is the first line of authored code
    /// executed, and as such is the logical equivalent of main() or WinMain().
    /// </summary>
    public App()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Invoked when the application is launched.
    /// </summary>
    /// <param name="args">Details about the launch request and process.</param>
    protected override async void OnLaunched(LaunchActivatedEventArgs args)
    {
        var appActivation = AppInstance.GetCurrent().GetActivatedEventArgs();
        var dataDirectory = Environment.GetEnvironmentVariable("VELSAREL_DATA_DIR");
        var instanceName = string.IsNullOrWhiteSpace(dataDirectory) ? "VelsaRel" : "VelsaRel-" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(Path.GetFullPath(dataDirectory).ToUpperInvariant()))).Substring(0, 16);
        var mainInstance = AppInstance.FindOrRegisterForKey(instanceName);

        if (!mainInstance.IsCurrent)
        {
            await mainInstance.RedirectActivationToAsync(appActivation);
            Exit();
            return;
        }

        window = new MainWindow();
        mainInstance.Activated += (_, _) =>
            window!.DispatcherQueue.TryEnqueue(() => window.Activate());
        window!.Activate();
    }

    private Window? window;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.0")]
    private bool _contentLoaded;

    /// <summary>
    /// InitializeComponent()
    /// </summary>
    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.0")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0115:Remove unnecessary import", Justification = "ms-appx URI scheme needs to be kept")]
    [System.Diagnostics.DebuggerNonUserCode]
    public void InitializeComponent()
    {
        if (_contentLoaded)
            return;

        _contentLoaded = true;

        System.Uri resourceLocator = new("ms-appx:///App.xaml");
        Microsoft.UI.Xaml.Application.LoadComponent(this, resourceLocator);
    }

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.0")]
    private VelsaRel_XamlTypeInfo.XamlMetaDataProvider __appProvider;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.0")]
    [System.Diagnostics.DebuggerNonUserCode]
    private VelsaRel_XamlTypeInfo.XamlMetaDataProvider _AppProvider
    {
        get
        {
            if (__appProvider == null)
            {
                __appProvider = new VelsaRel_XamlTypeInfo.XamlMetaDataProvider();
            }
            return __appProvider;
        }
    }

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.0")]
    [System.Diagnostics.DebuggerNonUserCode]
    public Microsoft.UI.Xaml.Markup.IXamlType GetXamlType(global::System.Type type)
    {
        return _AppProvider.GetXamlType(type);
    }

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.0")]
    [System.Diagnostics.DebuggerNonUserCode]
    public Microsoft.UI.Xaml.Markup.IXamlType GetXamlType(string fullName)
    {
        return _AppProvider.GetXamlType(fullName);
    }

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.0")]
    [System.Diagnostics.DebuggerNonUserCode]
    public Microsoft.UI.Xaml.Markup.XmlnsDefinition[] GetXmlnsDefinitions()
    {
        return _AppProvider.GetXmlnsDefinitions();
    }
}
