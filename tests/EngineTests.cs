/*
 * Builds game objects in code, advances them with Engine.Tick and checks what the game's
 * behaviours do over time: when a dragon's animator sets its "bored" flag, when a post-load prefab
 * appears as a child clone, and which objects outlive a scene load. The three tests share the
 * helpers NewDragon and RunSeconds, and all timing is game time taken from the tick deltas, never
 * real time. Engine.Reset runs in both the constructor and Dispose, so every test starts from a
 * reset engine and leaves one behind. The shared "Engine" xUnit collection keeps these tests from
 * running in parallel with the other class that resets the same engine.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests
{
    /// <summary>The engine stand-in running the game's own behaviours: messages, coroutines across frames, scene loads.</summary>
    [Collection("Engine")]
    public class EngineTests : IDisposable
    {
        /// <summary>
        /// Resource path used for both registering the prefab and loading it back; the clone is
        /// expected to carry its last segment plus "(Clone)" as its name.
        /// </summary>
        private const string ServicesPrefab = "Prefabs/Utility/MainPostLoadServices";

        public EngineTests()
        {
            Engine.Reset();
        }

        public void Dispose()
        {
            Engine.Reset();
        }

        /// <summary>
        /// The object stays inactive while the component is added and its fields are set, so
        /// everything is in place before activation runs the behaviour's enable-time code. Both
        /// idle bounds take the same value, so the test knows exactly when boredom is due.
        /// </summary>
        private static UIDragonAnimationController NewDragon(string name, float idleDelay)
        {
            GameObject go = new GameObject(name);
            go.SetActive(false);
            UIDragonAnimationController dragon = go.AddComponent<UIDragonAnimationController>();
            dragon.animator = go.AddComponent<Animator>();
            dragon.minIdleDelay = idleDelay;
            dragon.maxIdleDelay = idleDelay;
            go.SetActive(true);
            return dragon;
        }

        /// <summary>
        /// Advances game time in 0.25 s frames while t &lt; seconds: 1.5 gives 6 ticks and 1 gives
        /// 4. A length that is not a multiple of 0.25 is rounded up, so 1.1 gives 5 ticks, or 1.25
        /// s.
        /// </summary>
        private static void RunSeconds(float seconds)
        {
            for (float t = 0f; t < seconds; t += 0.25f)
            {
                Engine.Tick(0.25f);
            }
        }

        [Fact]
        public void BoredTimerRunsAcrossFramesAndRestartsOnAction()
        {
            // Idle delay of 2 s: the timer runs over 1.5 s, restarts when hatch is set, and only
            // 2.5 s after that restart is the dragon bored.
            UIDragonAnimationController dragon = NewDragon("Dragon", 2f);

            RunSeconds(1.5f);
            Assert.False(dragon.animator.GetBool("bored"));

            dragon.hatch = true;
            // 3 s have passed since the dragon was created, but only 1.5 s since hatch, so the
            // flag staying false shows the timer restarted.
            RunSeconds(1.5f);
            Assert.False(dragon.animator.GetBool("bored"));

            RunSeconds(1f);
            Assert.True(dragon.animator.GetBool("bored"));
            // The controller leaves hatch set; it only restarts the idle timer.
            Assert.True(dragon.hatch);
        }

        [Fact]
        public void PostLoadServicesArriveAsChildCloneOnALaterFrame()
        {
            // The factory builds the prefab object the first time it is needed; its idle delay of
            // 5 s lets the clone's fields be checked afterwards.
            Engine.RegisterPrefab(ServicesPrefab, () => NewDragon("Services", 5f).gameObject);
            GameObject main = new GameObject("Main");
            main.AddComponent<MainPostLoadController>();

            Engine.Tick();
            // One frame is not enough: the services only show up under Main after later ticks.
            Assert.Equal(0, main.transform.childCount);

            Engine.Tick();
            Engine.Tick();
            Assert.Equal(1, main.transform.childCount);
            UIDragonAnimationController services = main.transform.GetChild(0).GetComponent<UIDragonAnimationController>();
            Assert.Equal("MainPostLoadServices(Clone)", services.name);
            // The clone's animator field points at the clone's own Animator, not at the prefab's,
            // so component references were remapped during cloning.
            Assert.Same(services.GetComponent<Animator>(), services.animator);
            Assert.Equal(5f, services.minIdleDelay);

            // 5.5 s covers the 5 s idle delay; the prefab's own Animator staying false shows the
            // clone does not share its state.
            RunSeconds(5.5f);
            Assert.True(services.animator.GetBool("bored"));
            Assert.False(Resources.Load<GameObject>(ServicesPrefab).GetComponent<Animator>().GetBool("bored"));
        }

        [Fact]
        public void SceneLoadKeepsDontDestroyOnLoadAndDestroysTheRest()
        {
            // The factory runs when the scene loads and creates the scene's only root object.
            Engine.RegisterScene("City", () => NewDragon("CityDragon", 1f));
            UIDragonAnimationController kept = NewDragon("Kept", 1f);
            Object.DontDestroyOnLoad(kept.gameObject);
            UIDragonAnimationController dropped = NewDragon("Dropped", 1f);

            SceneManager.LoadScene("City");
            // The load takes effect on the next frame, so the checks come after a tick.
            Engine.Tick();

            // Uses Unity's overloaded == so that an object destroyed by the load compares equal to
            // null.
            Assert.True(dropped == null);
            Assert.False(kept == null);
            Assert.Equal("City", SceneManager.GetActiveScene().name);
            GameObject[] roots = SceneManager.GetActiveScene().GetRootGameObjects();
            // Only CityDragon is a root of the active scene; the kept dragon survived the load but
            // is not among these roots.
            Assert.Single(roots);
            Assert.Equal("CityDragon", roots[0].name);

            // 1.5 s covers the 1 s delay of both dragons, so the surviving and the newly loaded
            // behaviour both still run after the load.
            RunSeconds(1.5f);
            Assert.True(kept.animator.GetBool("bored"));
            Assert.True(roots[0].GetComponent<Animator>().GetBool("bored"));
        }
    }
}
