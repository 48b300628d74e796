// Stand-in for Office's ribbon interfaces (office.dll, Microsoft.Office.Core), which Office hands its
// add-ins and no registry here serves: plain declarations of what the add-in and the example host use.
namespace Microsoft.Office.Core
{
    public interface IRibbonExtensibility
    {
        string GetCustomUI(string RibbonID);
    }

    public interface IRibbonUI { }

    public interface IRibbonControl
    {
        string Id { get; }
    }
}
