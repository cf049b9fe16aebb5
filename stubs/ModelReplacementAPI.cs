// Stand-in for ModelReplacementAPI, which cannot be had here: a body replacement puts three copies of
// its model on the player (model, shadow, first-person view) and a fourth on the corpse when the player
// dies; masked enemies get a plain copy of the mimicked player's model. Stand-in only: WearSuit is
// what the game's suit rack does when a player takes a registered suit.
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering;

namespace ModelReplacement
{
    public sealed class ViewStateManager
    {
        public int VisibleLayer;
    }

    public abstract class BodyReplacementBase : MonoBehaviour
    {
        public PlayerControllerB controller;
        public GameObject replacementModel, replacementModelShadow, replacementViewModel;
        public ViewStateManager viewState;
        private GameObject ragdoll;

        protected abstract GameObject LoadAssetsAndReturnModel();

        private GameObject Copy(Transform parent, ShadowCastingMode mode)
        {
            var model = Instantiate(LoadAssetsAndReturnModel());
            model.transform.SetParent(parent);
            foreach (var renderer in model.GetComponentsInChildren<Renderer>(true)) renderer.shadowCastingMode = mode;
            return model;
        }

        private void Awake()
        {
            controller = GetComponent<PlayerControllerB>();
            viewState = new ViewStateManager();
            replacementModel = Copy(transform, ShadowCastingMode.Off);
            replacementModelShadow = Copy(transform, ShadowCastingMode.ShadowsOnly);
            replacementViewModel = Copy(transform, ShadowCastingMode.Off);
        }

        private void Update()
        {
            if (!ragdoll && controller.isPlayerDead && controller.deadBody) ragdoll = LoadRagdollReplacement();
        }

        public GameObject LoadRagdollReplacement() => Copy(controller.deadBody.transform, ShadowCastingMode.On);

        private void OnDestroy()
        {
            Destroy(replacementModel);
            Destroy(replacementModelShadow);
            Destroy(replacementViewModel);
        }
    }

    public static class ModelReplacementAPI
    {
        private static readonly Dictionary<string, Type> suits = new Dictionary<string, Type>();

        public static void RegisterSuitModelReplacement(string suitNameToReplace, Type bodyReplacementType)
        {
            suits[suitNameToReplace] = bodyReplacementType;
            Console.WriteLine("[ModelReplacementAPI] suit " + suitNameToReplace + " -> " + bodyReplacementType.Name);
        }

        public static bool GetPlayerModelReplacement(PlayerControllerB player, out BodyReplacementBase modelReplacement)
        {
            modelReplacement = player.GetComponent<BodyReplacementBase>();
            return modelReplacement;
        }

        /// <summary>Stand-in only: the player takes this suit from the rack.</summary>
        public static BodyReplacementBase WearSuit(PlayerControllerB player, string suitName)
        {
            if (GetPlayerModelReplacement(player, out var old)) UnityEngine.Object.Destroy(old);
            return suits.TryGetValue(suitName, out var type) ? (BodyReplacementBase)player.gameObject.AddComponent(type) : null;
        }
    }
}

namespace ModelReplacement.Scripts.Enemies
{
    public sealed class MaskedAvatarUpdater
    {
        private GameObject enemy, model;

        public void AssignModelReplacement(GameObject player, GameObject replacement)
        {
            enemy = player;
            model = replacement;
        }
    }
}

namespace ModelReplacement.Monobehaviors.Enemies
{
    using ModelReplacement.Scripts.Enemies;

    public class MaskedReplacementBase : MonoBehaviour
    {
        public GameObject replacementModel;
        public bool IsActive;
        public MaskedAvatarUpdater avatar { get; set; }

        private void Start()
        {
            var enemy = GetComponent<MaskedPlayerEnemy>();
            if (enemy && enemy.mimickingPlayer) SetReplacement(enemy.mimickingPlayer);
        }

        public void SetReplacement(PlayerControllerB player)
        {
            if (!ModelReplacementAPI.GetPlayerModelReplacement(player, out var body) || !body.replacementModel) return;
            replacementModel = Instantiate(body.replacementModel);
            avatar = new MaskedAvatarUpdater();
            avatar.AssignModelReplacement(gameObject, replacementModel);
            IsActive = true;
        }
    }
}
