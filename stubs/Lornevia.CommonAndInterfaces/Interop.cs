// Stand-in for the maker's common library (Lornevia.CommonAndInterfaces): the COM interfaces that the
// component manager calls or implements, as plain C# interfaces with only the members it uses.
using System;

namespace Lornevia.CommonAndInterfaces.Interop.ComponentManagement
{
    public interface IEnumUnknown
    {
        void RemoteNext(uint celt, out object rgelt, out uint pceltFetched);
        void Skip(uint celt);
        void Reset();
        void Clone(out IEnumUnknown ppenum);
    }

    public interface IComponentIntegrator
    {
        void EnumComponents(out IEnumUnknown ppIEnumUnk);
        void QueryComponentService(string pbstrComponentName, ref Guid riid, out object ppIUnkService);
        void QueryGlobalService(ref Guid riid, out object ppIUnkService);
    }

    public interface IComponentIntegrator2
    {
        void EnumComponents(out IEnumUnknown ppIEnumUnk);
        void GetGlobalConfiguration(out object ppIUnk);
        void QueryComponentService(string pbstrComponentName, ref Guid riid, out object ppIUnkService);
        void QueryGlobalService(ref Guid riid, out object ppIUnkService);
    }

    public interface IComponentManagerInfo2
    {
        bool ApplicationStartState { get; }
        double ApplicationStartTime { get; }
    }

    public interface IInstallationControl
    {
        void ButtonPushed(string bstrButton);
        string GetEnvVal(string bstrEnvName);
        void SetEnvVal(string bstrEnvName, object vEnvVal);
    }

    public interface IInstallationInfo
    {
        string ConfigStoragePath { get; }
        string InstallationRootCatalog { get; }
    }

    public interface IInstallationInfo2
    {
        string ConfigStoragePath { get; }
        string InstallationRootCatalog { get; }
        string ApplicationDataRootCatalog { get; }
    }

    public interface IComponentContainer
    {
        void Add(object pIUnkLaunchDescription);
        void EnumLaunchDescriptions(out object ppIUnkEnum);
        void LaunchComponents(object pIUnkConfigurationContext);
        void Remove(string bstrComponentName);
        void SaveConfiguration(object pIUnkConfigurationContext);
        void SetConfigurationContext(object pIUnkContext);
        void ShutdownComponents();
        void UpdateLaunchDescription(string bstrCurrentName, object pIUnkLaunchDescription);
    }
}

namespace Lornevia.CommonAndInterfaces.Interop.Object
{
    public interface IObjectInfo
    {
        string CLSID { get; }
        string Description { get; set; }
        void EnumSubObjects(out object ppIUnkEnum);
        int ID { get; set; }
        object MetaObject { get; }
        string Name { get; set; }
        object Owner { get; }
        int SubObjectsCount { get; }
    }

    public interface IObjectRunControl
    {
        void AcquireServices(object pIUnkIntegrator);
        void LoadConfiguration(object pIUnkConfiguration);
        void ReleaseServices();
        void Start();
        void Stop();
    }
}

namespace Lornevia.CommonAndInterfaces.Interop.PersistState
{
    public interface IPersistStateDN
    {
        void LoadState_r(object pUnkStateContext, int persistStateFlag, object pIUnkClientsEnum, out int result);
        void SaveState_r(object pUnkStateContext, int persistStateFlag, object pIUnkClientsEnum, out int result);
    }

    public interface IPersistState
    {
        void LoadState(object pUnkStateContext, bool readOnly, object pIUnkClientsEnum);
        void SaveState(object pUnkStateContext, bool readOnly, object pIUnkClientsEnum);
    }
}

namespace Lornevia.CommonAndInterfaces.Interop.StatusMessageManagement
{
    public interface IStatusMessageSink3
    {
        /// <summary>Takes one message; severity is "Debug", "Info", "Warning" or "Error".</summary>
        void PostMessage(string severity, string messageId, string text);
    }
}

namespace Lornevia.CommonAndInterfaces.Interop.StructuredParameterStorage
{
    public interface IStructuredParameterStorageDN
    {
        /// <summary>Gives the sub-key with this name, created when absent.</summary>
        void OpenKey_r(string bstrKeyName, out object ppIUnkKey);
    }

    public interface IXmlStructuredParameterStorage2
    {
        void SaveToXmlFileEx(string bstrPath, object vOptions, out string pbstrResult);
    }

    public interface IStructuredStorageCopier
    {
        void CopyStorage(object pIUnkSource, object pIUnkDestination);
    }
}
