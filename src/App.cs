namespace qb2;

using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Windows;
using Microsoft.Win32;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
}
