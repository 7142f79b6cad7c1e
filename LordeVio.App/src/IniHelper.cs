using System.Diagnostics;
using LordeVio.Infrastructure.Shared;

namespace LordeVio.App;

/// <summary>
/// Programın yanındaki lordevio.ini dosyasını varsayılan düzenleyicide açar.
/// </summary>
public static class IniHelper
{
    public static void OpenIniFile() =>
        Process.Start(new ProcessStartInfo(PosPaths.IniPath) { UseShellExecute = true });
}
