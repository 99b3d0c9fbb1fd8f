// Stand-in for Unity's Skybox component: keeps its material.
namespace UnityEngine
{
    public class Skybox : Behaviour
    {
        public Material material { get; set; }
    }
}
