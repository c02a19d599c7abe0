using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace SolnoRio.Loader.Core;

/// <summary>
/// The one member of the dashboard the settings read (the clients listed under the rotation picker)
/// while the dashboard's own files are left out of the build. DashboardViewModel.2.cs declares the
/// same member: this file goes when those files come in.
/// </summary>
public sealed partial class DashboardViewModel : ObservableObject
{
    public ObservableCollection<GameClientProcess> Clients { get; } = [];
}
