// Stand-in for UnityEngine's assets and built-in components the plug-in touches: Sprite, Mesh,
// Material, ScriptableObject, Collider/BoxCollider, Renderer/MeshRenderer, MeshFilter, LODGroup,
// Animator (a clock-driven state), Canvas and CanvasGroup. They hold data; nothing is drawn.
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>An image asset (name only).</summary>
    public class Sprite : Object
    {
        public Rect rect { get; set; }
    }

    /// <summary>A mesh asset (name and vertices only).</summary>
    public class Mesh : Object
    {
        public Vector3[] vertices = new Vector3[0];
    }

    /// <summary>A material asset.</summary>
    public class Material : Object
    {
        public Color color = Color.white;
    }

    /// <summary>A data asset; created with CreateInstance.</summary>
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)MakeInstance(typeof(T));
    }

    /// <summary>A physics shape (no physics runs).</summary>
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    /// <summary>A box-shaped collider.</summary>
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    /// <summary>Draws a mesh (here: holds the settings).</summary>
    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
    }

    public class MeshRenderer : Renderer { }

    /// <summary>Holds the mesh a MeshRenderer draws.</summary>
    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    /// <summary>Level-of-detail switch (data only).</summary>
    public class LODGroup : Component { }

    /// <summary>State of an Animator layer.</summary>
    public struct AnimatorStateInfo
    {
        /// <summary>Play time of the current state in clip lengths (1 = finished once).</summary>
        public float normalizedTime { get; internal set; }
    }

    /// <summary>An animation state machine reduced to one clip that restarts when played.</summary>
    public class Animator : Behaviour
    {
        float _stateStart;

        /// <summary>Length of every state's clip, in seconds of Time.time.</summary>
        public float clipLength = 0.25f;

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) =>
            new AnimatorStateInfo { normalizedTime = clipLength > 0 ? (Time.time - _stateStart) / clipLength : 1f };
        public bool IsInTransition(int layerIndex) => false;

        public void Play(string stateName) => _stateStart = Time.time;
    }

    /// <summary>The root of a UI tree.</summary>
    public class Canvas : Behaviour
    {
        /// <summary>The outermost Canvas above (or at) this one.</summary>
        public Canvas rootCanvas
        {
            get
            {
                Canvas top = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    Canvas c = t.GetComponent<Canvas>();
                    if (c != null) top = c;
                }
                return top;
            }
        }

        /// <summary>A root canvas covers the screen: its rect is the screen, so world = screen coordinates.</summary>
        void Awake()
        {
            if (transform is RectTransform rt && (transform.parent == null || transform.parent.GetComponentInParent<Canvas>(true) == null))
            {
                rt.anchorMin = rt.anchorMax = Vector2.zero;
                rt.pivot = new Vector2(0.5f, 0.5f);
                rt.sizeDelta = new Vector2(Screen.width, Screen.height);
                rt.anchoredPosition = new Vector2(Screen.width / 2f, Screen.height / 2f);
                rt.localScale = Vector3.one;
            }
        }

        /// <summary>Layout here is computed on read, so there is nothing to flush.</summary>
        public static void ForceUpdateCanvases() { }
    }

    /// <summary>Group alpha / interactability for a UI subtree.</summary>
    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool blocksRaycasts { get; set; } = true;
        public bool interactable { get; set; } = true;
    }
}
