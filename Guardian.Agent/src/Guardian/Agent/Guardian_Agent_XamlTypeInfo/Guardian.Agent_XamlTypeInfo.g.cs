using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Interop;
using Microsoft.UI.Xaml.Markup;
using H.NotifyIcon;
using Microsoft.UI.Xaml.Controls;
using System;

namespace Guardian.Agent.Guardian_Agent_XamlTypeInfo
{
    internal delegate void StaticInitializer();
    internal delegate object CreateFromStringMethod(string args);
    internal delegate object Activator();
    internal delegate object BoxInstanceMethod(object instance);
    internal delegate void AddToCollection(object instance, object item);
    internal delegate void AddToDictionary(object instance, object key, object item);
    internal delegate void Setter(object instance, object value);
    internal delegate object Getter(object instance);
}
