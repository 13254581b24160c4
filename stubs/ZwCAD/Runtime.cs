// Stand-in for the CAD editor's runtime API (ZwSoft.ZwCAD.Runtime): only the members the add-in calls.
using System;

namespace ZwSoft.ZwCAD.Runtime
{
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    // Marks a static method as a typed command; the editor registers it on NETLOAD.
    [AttributeUsage(AttributeTargets.Method)]
    public class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string name) { GlobalName = name; }

        public string GlobalName { get; private set; }
    }
}
