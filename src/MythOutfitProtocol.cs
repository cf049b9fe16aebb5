/*
 * Defines the outfit toggle format and applies it to a model. MythOutfitProtocol pairs each
 * character name with a row of control names by index, and bit i of a mask byte stands for control
 * i of that row; Normalize, Valid, Authorized and Next keep masks inside those bits.
 * MythOutfitState lazily scans its skinned renderers, matching material name prefixes and blend
 * shape names from its Options and TextureSwaps, and Apply then writes each bit as a per-slot
 * visibility float, a texture choice or a blend shape weight. Rebind clears that cache and scans
 * again, and a copy follows another state through SourceState in LateUpdate.
 */
namespace MythSuit
{
    using System;
    using System.Collections.Generic;
    using UnityEngine;
    using UnityEngine.Rendering;

    public static class MythOutfitProtocol
    {
        /// <summary>
        /// Characters and Controls are parallel arrays: index c of one matches row c of the other.
        /// </summary>
        public static readonly string[] Characters =
        {
            "MoriCalliope", "TakanashiKiara", "NinomaeInanis", "WatsonAmelia", "GawrGura"
        };

        public static readonly string[][] Controls =
        {
            new[] { "Veil", "Cape" },
            new[] { "HatSize", "Brooch", "WhiteHat" },
            new[] { "Ring", "BackOrnaments" },
            new[] { "Cape", "Hat", "Monocle" },
            new[] { "Hood" }
        };

        /// <summary>
        /// Returns -1 for an unknown or null id, which Normalize and Next treat as having no
        /// controls.
        /// </summary>
        public static int CharacterIndex(string id)
        {
            return Array.IndexOf(Characters, id);
        }

        /// <summary>
        /// A mask is valid only if it has no bits beyond the character's controls: for GawrGura
        /// (index 4, one control) mask 1 passes, while mask 3 fails because Normalize gives 1.
        /// </summary>
        public static bool Valid(byte character, byte mask)
        {
            return character < Characters.Length && Normalize(character, mask) == mask;
        }

        /// <summary>
        /// Keeps one low bit per control: NinomaeInanis has two controls, so 0b111 becomes 0b011.
        /// An out-of-range character gives 0.
        /// </summary>
        public static byte Normalize(int character, byte mask)
        {
            if (character < 0 || character >= Controls.Length) return 0;
            return (byte)(mask & ((1 << Controls[character].Length) - 1));
        }

        /// <summary>
        /// Requires the sender to be the mask's owner as well as a valid mask.
        /// </summary>
        public static bool Authorized(ulong sender, ulong owner, byte character, byte mask)
        {
            return sender == owner && Valid(character, mask);
        }

        /// <summary>
        /// Toggles one control's bit on the normalized mask; an invalid character or control
        /// returns the normalized mask unchanged, for example Next(0, 5, 3) = 3.
        /// </summary>
        public static byte Next(int character, int control, byte mask)
        {
            if (character < 0 || character >= Controls.Length || control < 0 || control >= Controls[character].Length) return Normalize(character, mask);
            return (byte)(Normalize(character, mask) ^ (1 << control));
        }
    }

    /// <summary>
    /// Runs in the editor as well, so OnEnable's Rebind shows toggles while editing; order 550 runs
    /// its callbacks after scripts with lower order values in the same phase.
    /// </summary>
    [ExecuteAlways, DefaultExecutionOrder(550)]
    public sealed class MythOutfitState : MonoBehaviour
    {
        /// <summary>
        /// Bit selects the mask bit; Materials are name prefixes matched against shared materials,
        /// and Morphs are blend shape names driven to full weight while the bit is set.
        /// </summary>
        [Serializable]
        public class Option
        {
            public int Bit;
            public bool Inverted;
            public string[] Materials = new string[0];
            public string[] Morphs = new string[0];
        }

        /// <summary>
        /// While Bit is set the Alternate texture replaces the matched slot's texture; otherwise
        /// the texture captured at bind time is put back.
        /// </summary>
        [Serializable]
        public class TextureSwap
        {
            public int Bit;
            public string[] Materials;
            public Texture2D Alternate;
        }

        /// <summary>
        /// Cached bindings built by Initialize, one per matching renderer slot or blend shape, so
        /// Apply does no name matching.
        /// </summary>
        private struct Draw
        {
            public SkinnedMeshRenderer Renderer;
            public int Slot;
            public int Bit;
            public bool Inverted;
        }

        private struct Shape
        {
            public SkinnedMeshRenderer Renderer;
            public int Index;
            public int Bit;
        }

        private struct TextureDraw
        {
            public SkinnedMeshRenderer Renderer;
            public int Slot;
            public int Bit;
            public int Property;
            public Texture Original;
            public Texture Alternate;
        }

        /// <summary>
        /// Per-slot float that Apply sets to 1 or 0.
        /// </summary>
        private static readonly int Visibility = Shader.PropertyToID("_MythOutfitVisibility");
        private readonly List<TextureDraw> textures = new List<TextureDraw>();
        private readonly List<Draw> draws = new List<Draw>();
        private readonly List<Shape> shapes = new List<Shape>();
        public string CharacterId;
        public bool HasPlayerBinding;
        public bool Corpse;
        public ulong PlayerClientId;
        [NonSerialized] public MythOutfitState SourceState;
        /// <summary>
        /// Serialized so a model carries default toggles; Apply overwrites it with the normalized
        /// value.
        /// </summary>
        [SerializeField] private byte alternateMask;
        public TextureSwap[] TextureSwaps = new TextureSwap[0];
        public Option[] Options = new Option[0];
        /// <summary>
        /// Guards the one-time scan; Rebind clears it to force a new one.
        /// </summary>
        private bool ready;
        private MaterialPropertyBlock block;

        public byte AlternateMask { get { return alternateMask; } }
        /// <summary>
        /// Reading this forces the scan, so it reports how many slot and blend shape bindings were
        /// found.
        /// </summary>
        public int BoundDraws { get { Initialize(); return draws.Count + shapes.Count; } }

        /// <summary>
        /// Scans children including inactive ones. A slot matches when its material name starts
        /// with any listed prefix (ordinal), so a slot listed by two options yields two draws. The
        /// texture property depends on whether MythInkOutline treats the renderer as ink, and the
        /// original texture is captured from the shared material at scan time.
        /// </summary>
        private void Initialize()
        {
            if (ready) return;
            ready = true;
            block = new MaterialPropertyBlock();
            foreach (SkinnedMeshRenderer renderer in GetComponentsInChildren<SkinnedMeshRenderer>(true))
                foreach (TextureSwap swap in TextureSwaps ?? new TextureSwap[0])
                    for (int slot = 0; slot < renderer.sharedMaterials.Length; slot++)
                    {
                        Material material = renderer.sharedMaterials[slot];
                        if (material == null || !Array.Exists(swap.Materials,
                            name => material.name.StartsWith(name, StringComparison.Ordinal))) continue;
                        int property = Shader.PropertyToID(MythInkOutline.IsInk(renderer) ? "_InkTex" : "_BaseColorMap");
                        textures.Add(new TextureDraw { Renderer = renderer, Slot = slot, Bit = swap.Bit,
                            Property = property, Original = material.GetTexture(property), Alternate = swap.Alternate });
                    }
            foreach (SkinnedMeshRenderer renderer in GetComponentsInChildren<SkinnedMeshRenderer>(true))
                foreach (Option option in Options)
                {
                    for (int slot = 0; slot < renderer.sharedMaterials.Length; slot++)
                    {
                        Material material = renderer.sharedMaterials[slot];
                        if (material != null && Array.Exists(option.Materials,
                                name => material.name.StartsWith(name, StringComparison.Ordinal)))
                            draws.Add(new Draw { Renderer = renderer, Slot = slot, Bit = option.Bit, Inverted = option.Inverted });
                    }
                    foreach (string morph in option.Morphs)
                    {
                        // Blend shapes missing from the mesh, and renderers without a mesh, are
                        // skipped.
                        int index = renderer.sharedMesh == null ? -1 : renderer.sharedMesh.GetBlendShapeIndex(morph);
                        if (index >= 0) shapes.Add(new Shape { Renderer = renderer, Index = index, Bit = option.Bit });
                    }
                }
        }

        /// <summary>
        /// Call after the model's renderers or materials change; it rebuilds all three caches and
        /// reapplies the stored mask.
        /// </summary>
        public void Rebind()
        {
            ready = false;
            draws.Clear();
            shapes.Clear();
            textures.Clear();
            Initialize();
            Apply(alternateMask);
        }

        /// <summary>
        /// Applies no mask itself; the next Apply uses the new CharacterId to normalize.
        /// </summary>
        public void BindPlayer(ulong player, string character)
        {
            HasPlayerBinding = true;
            PlayerClientId = player;
            CharacterId = character;
        }

        /// <summary>
        /// Normalizes by the current character first, so an unset or unknown CharacterId clears
        /// every bit. Each slot's block is read back before writing so other values already set on
        /// that slot are kept.
        /// </summary>
        public void Apply(byte value)
        {
            alternateMask = MythOutfitProtocol.Normalize(MythOutfitProtocol.CharacterIndex(CharacterId), value);
            Initialize();
            foreach (Draw draw in draws)
            {
                if (draw.Renderer == null) continue;
                bool selected = (alternateMask & (1 << draw.Bit)) != 0;
                draw.Renderer.GetPropertyBlock(block, draw.Slot);
                // Visibility is 1 when the bit state differs from Inverted, so an inverted option shows
                // while its bit is clear and hides when set.
                block.SetFloat(Visibility, selected != draw.Inverted ? 1f : 0f);
                draw.Renderer.SetPropertyBlock(block, draw.Slot);
            }
            foreach (TextureDraw swap in textures)
            {
                if (swap.Renderer == null) continue;
                swap.Renderer.GetPropertyBlock(block, swap.Slot);
                block.SetTexture(swap.Property, (alternateMask & (1 << swap.Bit)) != 0 ? swap.Alternate : swap.Original);
                swap.Renderer.SetPropertyBlock(block, swap.Slot);
            }
            // A blend shape takes weight 100 while its bit is set and 0 otherwise.
            foreach (Shape shape in shapes)
                if (shape.Renderer != null)
                    shape.Renderer.SetBlendShapeWeight(shape.Index, (alternateMask & (1 << shape.Bit)) == 0 ? 0f : 100f);
        }

        /// <summary>
        /// In play mode the serialized mask is applied on wake; in the editor OnEnable rebinds
        /// instead.
        /// </summary>
        private void Awake()
        {
            if (Application.isPlaying) Apply(alternateMask);
        }

        private void OnEnable()
        {
            if (!Application.isPlaying) Rebind();
        }

        private void LateUpdate()
        {
            // Copies follow their source state; the network mask for the bound player then
            // overrides it during play, except on a corpse, which keeps the mask it was bound with.
            byte desired = SourceState != null ? SourceState.AlternateMask : alternateMask;
            if (Application.isPlaying && HasPlayerBinding && !Corpse)
                desired = MythOutfitNetwork.Mask(PlayerClientId, CharacterId, desired);
            Apply(desired);
        }
    }
}
