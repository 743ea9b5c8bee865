// Stand-in for the game's and its loader's namespaces that the mod imports without using a type
// from them: each gets one internal placeholder so the `using` resolves. Also the vector type
// named only by an alias (Ascent.Utility.Vec3i).
namespace Ascent { internal static class NamespaceMarker { } }
namespace Ascent.Api { internal static class NamespaceMarker { } }
namespace Ascent.Gui { internal static class NamespaceMarker { } }
namespace Ascent.Graphics { internal static class NamespaceMarker { } }
namespace Ascent.Hosting { internal static class NamespaceMarker { } }
namespace Ascent.Input { internal static class NamespaceMarker { } }
namespace Ascent.Mathematics { internal static class NamespaceMarker { } }
namespace Ascent.Rendering.Entities { internal static class NamespaceMarker { } }
namespace Ascent.Services { internal static class NamespaceMarker { } }
namespace Ascent.UI.Sidebars { internal static class NamespaceMarker { } }
namespace Ascent.Utilities { internal static class NamespaceMarker { } }
namespace AshForge { internal static class NamespaceMarker { } }
namespace AshForge.Api { internal static class NamespaceMarker { } }
namespace AshForge.Api.Agents { internal static class NamespaceMarker { } }
namespace AshForge.Api.Roster { internal static class NamespaceMarker { } }
namespace AshHarmony { internal static class NamespaceMarker { } }
namespace AshHarmony.Interface { internal static class NamespaceMarker { } }
namespace AshLoader { internal static class NamespaceMarker { } }
namespace AshLoader.ModManagement { internal static class NamespaceMarker { } }
namespace AoA.Content { internal static class NamespaceMarker { } }
namespace AoA.Peep.Roles { internal static class NamespaceMarker { } }
namespace Days { internal static class NamespaceMarker { } }
namespace dec { internal static class NamespaceMarker { } }
namespace UI.Event { internal static class NamespaceMarker { } }

namespace Ascent.Utility
{
    /// <summary>An integer tile vector.</summary>
    public struct Vec3i
    {
        public int X, Y, Z;
        public Vec3i(int x, int y, int z) { X = x; Y = y; Z = z; }
    }
}
