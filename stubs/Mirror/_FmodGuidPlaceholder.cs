// Placeholder for the sound library's event GUID (FMOD.GUID) so that Mirror compiles on its own;
// delete it when the FMOD stand-in is merged.
namespace FMOD { public struct GUID { public int Data1, Data2, Data3, Data4; } }
