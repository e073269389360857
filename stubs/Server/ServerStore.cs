// Stand-in for the app's backend (which can't be had): the in-memory data of all areas, kept behind
// one lock. Each area adds its part in a ServerStore.<Area>.cs file.
namespace StubServer;

public partial class ServerStore
{
    private readonly Lock _gate = new();
}
