namespace WinBioNET { internal static class Placeholder { } }
namespace WinBioNET.Enums { internal static class Placeholder { } }
