using System;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace WindTotem.Tests
{
    /// <summary>
    /// Plays the host's and the player's part: the loader loads the plug-in once per test run, each
    /// test starts a new session, and the player walks, looks and presses the interact button.
    /// </summary>
    internal static class Play
    {
        /// <summary>
        /// What the loader printed when it first started the plug-in without its bundle beside it.
        /// </summary>
        internal static readonly string StartWithoutBundle;

        static Play() { StartWithoutBundle = LoadPlugin(); }

        internal static Transform Player => Refs.observerMirror;

        private static string LoadPlugin()
        {
            string dll = typeof(WindTotemPlugin).Assembly.Location;
            string bundle = Path.Combine(Path.GetDirectoryName(dll), "windtotem_assets");
            var console = Console.Out;
            var log = new StringWriter();
            File.Move(bundle, bundle + ".aside");
            try
            {
                Console.SetOut(log);
                Chainloader.LoadPlugin(dll);
                log.WriteLine("patched=" + Harmony.HasAnyPatches("BriviLin.WindTotem"));
            }
            finally
            {
                Console.SetOut(console);
                File.Move(bundle + ".aside", bundle);
            }
            Chainloader.LoadPlugin(dll);
            return log.ToString();
        }

        internal static void NewSession()
        {
            GameScene.Load();
            Engine.Run(0.2f);
        }

        internal static T Find<T>(Func<T, bool> match = null) where T : UnityEngine.Object =>
            Resources.FindObjectsOfTypeAll<T>().FirstOrDefault(o => o && (match == null || match(o)));

        internal static WindTotemQuestArea Giver => Find<WindTotemQuestArea>(a => a.IsGiver);

        /// <summary>
        /// Moves the player and runs a frame, so triggers and held items follow.
        /// </summary>
        internal static void Stand(Vector3 position)
        {
            Player.position = position;
            Engine.Run(0.1f);
        }

        /// <summary>
        /// Turns the player toward a point and runs frames; a bubble turns with the player, so its
        /// point is looked up again each time.
        /// </summary>
        internal static void LookAt(Func<Vector3> target)
        {
            for (int i = 0; i < 4; i++)
            {
                Player.rotation = Quaternion.LookRotation(target() - Player.position);
                Engine.Frame();
            }
        }

        internal static void Press() => Player.GetComponent<GoPointer>().Click();

        /// <summary>
        /// Walks to the giver, looks at Accept and presses it.
        /// </summary>
        internal static ShipItem AcceptQuest()
        {
            Stand(Giver.Source.position + new Vector3(0f, 0f, -2f));
            var accept = Find<QuestAcceptButton>(b => b.gameObject.activeInHierarchy);
            LookAt(() => accept.transform.position);
            Press();
            return Find<ShipItem>(i => i.GetComponent<SaveablePrefab>().prefabIndex == WindTotemPlugin.QuestPrefabIndex &&
                i.gameObject.activeInHierarchy);
        }

        /// <summary>
        /// Picks the item up and carries it to a point: the player stands behind the point,
        /// looking at it from the item's hold distance.
        /// </summary>
        internal static void Carry(ShipItem item, Vector3 to)
        {
            if (!item.held)
            {
                Stand(item.transform.position + new Vector3(0f, 0f, -1.5f));
                LookAt(() => item.transform.position);
                Press();
            }
            Player.rotation = Quaternion.identity;
            Stand(to - Vector3.forward * item.holdDistance);
        }

        internal static Transform Obelisk => Find<WindTotemQuestArea>(a => !a.IsGiver && !a.IsReturn).Source;
        internal static Vector3 ReturnPoint => Giver.Source.TransformPoint(WindTotemQuestArea.CrateLocalPosition);
    }
}
