// Stand-in for Unity's networking (UnityEngine.Networking): the stand-in host always runs as the server.
namespace UnityEngine.Networking;

public static class NetworkServer
{
    public static bool active => true;

    public static void Destroy(GameObject obj) => Object.Destroy(obj);
}
