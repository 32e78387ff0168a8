// Stand-in for the maker's common library (Lornevia.CommonAndInterfaces): the managed interfaces that
// the component manager, its host and its components share, with only the members they use.
using System;
using System.Collections;

namespace Lornevia.CommonAndInterfaces.ManagedInterfaces
{
    /// <summary>A tree of named nodes holding string values, read through a cursor.</summary>
    public interface IHierarchicalParameterStg
    {
        string StoragePath { get; }
        object RawSTG { get; }
        bool NavigateDown(string name);
        void NavigateUp();
        string[] GetSubStgs();
        string[] GetValues();
        string GetValue(string name, string defaultValue);
        int GetValue(string name, int defaultValue);
        bool GetValue(string name, bool defaultValue);
        void SetValue(string name, string value);
        IHierarchicalParameterStg Clone(string name);
    }

    public interface IComponentRunControl
    {
        bool AcquireServices(IServiceProvider serviceProvider);
        bool LoadConfiguration(IHierarchicalParameterStg configuration);
        bool ReleaseServices();
        bool Start();
        bool Stop();
    }

    public interface IComponentInfo
    {
        string Name { get; set; }
        int Id { get; set; }
        string Description { get; set; }
        IEnumerable Children { get; }
        object GetChildByName(string child);
    }

    public interface IComponentManager
    {
        object Components { get; }
        IHierarchicalParameterStg GlobalParameterStorage { get; }
    }

    public interface IContainerPointer
    {
        object ContainerPointer { get; set; }
    }

    public interface IComponentLauncher
    {
        IHierarchicalParameterStg GlobalParameterStorage { get; set; }
        IHierarchicalParameterStg ConfigurationParameterStorage { get; set; }
        bool LaunchComponents(string binFolder);
        bool ShutdownComponents();
    }
}
