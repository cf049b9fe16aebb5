// The character models that a real `mythsuit` bundle would hold: the art is missing (src/mythsuit is a
// blank placeholder), so the host builds each model here and hands it to the engine stand-in. The
// example and the tests use the same models.
using System.Collections.Generic;
using System.Linq;
using MythSuit;
using UnityEngine;

public static class MythPrefab
{
    public static readonly int Floor = Shader.PropertyToID("_GflAmbientFloor");
    public static readonly int Ink = Shader.PropertyToID("_InkColor");
    public static readonly int Visibility = Shader.PropertyToID("_MythOutfitVisibility");
    public static readonly Color InkColor = new Color(.4f, .2f, .1f, .8f);
    public static readonly Dictionary<string, GameObject> Models = new Dictionary<string, GameObject>();

    /// <summary>Each character: a root with MythOutfitState (one option per control, tied to a material of
    /// the control's name) and MythAdaptiveLighting, a face mesh whose first material takes floor and
    /// ink, and a head with two eyes.</summary>
    public static void HandToEngine()
    {
        for (var c = 0; c < MythOutfitProtocol.Characters.Length; c++)
        {
            var controls = MythOutfitProtocol.Controls[c];
            var root = new GameObject(MythOutfitProtocol.Characters[c]);
            var skin = new Material("Skin");
            skin.SetFloat(Floor, 0f);
            skin.SetColor(Ink, InkColor);
            var face = new GameObject("Body").AddComponent<SkinnedMeshRenderer>();
            face.transform.SetParent(root.transform);
            face.sharedMesh = new Mesh("blink", "eyes_look_left", "eyes_look_right", "eyes_look_up", "eyes_look_down",
                "speech_open", "speech_round", "Neutral", "Happy", "Hurt", "Scared", "Dead");
            face.sharedMaterials = new[] { skin }.Concat(controls.Select(control => new Material(control))).ToArray();
            var head = new GameObject("Head").transform;
            head.SetParent(root.transform);
            head.localPosition = new Vector3(0f, 1.5f, 0f);
            new GameObject("Eye_L").transform.SetParent(head);
            new GameObject("Eye_R").transform.SetParent(head);
            var state = root.AddComponent<MythOutfitState>();
            state.CharacterId = root.name;
            state.Options = controls.Select((control, bit) => new MythOutfitState.Option { Bit = bit, Materials = new[] { control } }).ToArray();
            root.AddComponent<MythAdaptiveLighting>();
            AssetBundle.Hold("mythsuit", root);
            Models[root.name] = root;
        }
    }
}
