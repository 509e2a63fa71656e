// The start: the placeholder clips of the prefabs whose animators' clips (art, not here) end with events the game waits on.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Host
{
    /// <summary>
    /// A prefab's clips are art and not here; each placeholder keeps what the game's code relies on: the parameter that
    /// starts it, a short length, and the events it calls on its animator's object.
    /// </summary>
    public static class Clips
    {
        /// <summary>Each prefab's animators with their clips, by the prefab's name.</summary>
        private static readonly Dictionary<string, Action<Transform>> clips = new Dictionary<string, Action<Transform>>
        {
            // The dialogs' trays: the panel's animator sits with its tray, and its show, hide and redraw clips end with the
            // transition; Skip (the state restored as the tray is enabled again) ends at once with none.
            { "[UI]_ResearchTreeDialog", prefab => Tray(prefab.GetComponent<ResearchTreeDialogController>().trayController) },
            { "[UI]_ChestSelectionDialog", prefab => Tray(prefab.GetComponent<ChestSelectionDialogController>().trayController) },
            { "[UI]_DragonSpireDialog", prefab => Tray(prefab.GetComponent<DragonSpireDialogController>().trayController) },
            { "[UI]_EquipmentSelectionDialog", prefab => Tray(prefab.GetComponent<EquipmentSelectionDialogController>().trayController) },
            // A dragon level-up's item: its animator sits with it, and its Show clip ends with the start of the roll-up.
            { "[UI]_DragonLevelUpModal", prefab =>
                {
                    DragonLevelUpItemController item = prefab.GetComponent<DragonLevelUpModalController>().itemPrefab;
                    item.animator = Animate(item.gameObject, c => c.AddClip("Show", true, Clip("Show", 0.25f, Event("OnShowAnimationFinished", 0.25f))));
                }
            },
            // The egg's hatch cracks it open halfway (the hatch is complete) and ends with the effect's end.
            { "[Dragon]_Emberwing_Shard", prefab => Animate(prefab.gameObject, c => c.AddClip("playHatch", true,
                Clip("Hatch", 1f, Event("OnDragonHatchComplete", 0.5f), Event("OnDragonHatchEnd", 1f)))) },
        };

        /// <summary>The chests the dialogs open: their open and bounce clips each end with a reward's emission.</summary>
        private static readonly string[] chests = { "[Chest]_Default_Chest", "[Chest]_WoodenChest", "[Chest]_ClanChest", "[Chest]_GreatClanChest", "[Chest]_SlayerChest" };

        /// <summary>Adds each prefab's clips to what the host sets on the prefab once it is made (after its own settings).</summary>
        public static void Register(Dictionary<string, Action<Component>> settings)
        {
            var all = new Dictionary<string, Action<Transform>>(clips);
            foreach (string chest in chests)
            {
                all[chest] = prefab => Animate(prefab.gameObject, c =>
                {
                    c.AddClip("Open", Clip("Open", 0.5f, Event("EmitReward", 0.5f)));
                    c.AddClip("Bounce", Clip("Bounce", 0.25f, Event("EmitReward", 0.25f)));
                });
            }
            foreach (var prefab in all)
            {
                Action<Component> before;
                settings.TryGetValue(prefab.Key, out before);
                Action<Transform> give = prefab.Value;
                settings[prefab.Key] = component =>
                {
                    if (before != null)
                    {
                        before(component);
                    }
                    give((Transform)component);
                };
            }
        }

        private static void Tray(DialogTrayStateController tray)
        {
            tray.contextPanelAnimator = Animate(tray.gameObject, c =>
            {
                c.AddClip("Visible", true, Clip("Show", 0.25f, Event("ExecuteTransition", 0.25f)));
                c.AddClip("Visible", false, Clip("Hide", 0.25f, Event("ExecuteTransition", 0.25f)));
                c.AddClip("Redraw", Clip("Redraw", 0.25f, Event("ExecuteTransition", 0.25f)));
                c.AddClip("Skip", Clip("Skip", 0f));
            });
        }

        /// <summary>The object's animator (added if it has none), with a controller holding the given clips.</summary>
        private static Animator Animate(GameObject go, Action<RuntimeAnimatorController> clips)
        {
            Animator animator = go.GetComponent<Animator>() ?? go.AddComponent<Animator>();
            var controller = new RuntimeAnimatorController { name = go.name };
            clips(controller);
            animator.runtimeAnimatorController = controller;
            return animator;
        }

        private static AnimationClip Clip(string name, float length, params AnimationEvent[] events)
        {
            return new AnimationClip { name = name, length = length, events = events };
        }

        private static AnimationEvent Event(string functionName, float time)
        {
            return new AnimationEvent { functionName = functionName, time = time };
        }
    }
}
