using Microsoft.UI.Xaml;
using Guardian.Core.Connection;
using Guardian.Core.Presentation;
using Guardian.Desktop.Services;
using Guardian.Desktop.Windows;

namespace Guardian.Desktop.Pages;

/// <summary>
/// One labelled product/account fact shown in the customer support summary.
/// </summary>
public sealed record SupportFact(string Label, string Value);
