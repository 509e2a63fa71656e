/*
 * Drives the game's frame-loop plug-ins through Engine.Tick and checks what each one leaves
 * behind: a FadeController tween on an Image and CanvasGroup, a villager's PlayMaker FSM moved by
 * global events, and a SectionedTableView laid out over a TableView by a recording data source.
 * Each test builds its GameObjects inactive, sets their fields, and activates them only once
 * everything is wired, so the components' activation callbacks find complete references. The
 * constructor and Dispose both reset the engine, so objects and scheduled updates from one test
 * never reach the next.
 */
using System;
using System.Collections.Generic;
using HutongGames.PlayMaker;
using JALMELIO.UI;
using Tacticsoft;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The plug-ins the game drives on the frame loop: its tweens, its PlayMaker actions and its table views.
    /// </summary>
    [Collection("Engine")]
    public class PluginsTests : IDisposable
    {
        public PluginsTests()
        {
            Engine.Reset();
        }

        public void Dispose()
        {
            Engine.Reset();
        }

        /// <summary>
        /// Advances the engine in fixed 0.05 s frames until the given time is covered. The 0.001
        /// slack stops float accumulation from adding a stray frame, so 0.25 runs exactly five
        /// ticks, 0.05 one tick and 0.5 ten ticks.
        /// </summary>
        private static void RunSeconds(float seconds)
        {
            for (float t = 0f; t < seconds - 0.001f; t += 0.05f)
            {
                Engine.Tick(0.05f);
            }
        }

        [Fact]
        public void HudFadeRunsOverFramesAndAnInterruptedFadeTurnsBackFromWhereItIs()
        {
            GameObject go = new GameObject("Fade");
            go.SetActive(false);
            FadeController fade = go.AddComponent<FadeController>();
            fade.image = go.AddComponent<Image>();
            fade.image.color = new Color(0f, 0f, 0f, 0.8f);
            fade.canvasGroup = go.AddComponent<CanvasGroup>();
            fade.duration = 0.5f;
            go.SetActive(true);
            // FadeOut(false) puts the overlay straight into its faded-out state, so the animated
            // FadeIn that follows starts from alpha 0, as the next assertion checks.
            fade.FadeOut(false);

            fade.FadeIn(true);
            Assert.Equal(0f, fade.image.color.a);
            // Five of the ten frames a 0.5 s duration needs. The alpha must then sit part way,
            // between 0.3 and 0.5, not at either end.
            RunSeconds(0.25f);
            float halfway = fade.image.color.a;
            Assert.InRange(halfway, 0.3f, 0.5f);
            // The overlay blocks input while it fades in. Starting the fade-out releases it at
            // once, before any frame has run.
            Assert.True(fade.canvasGroup.blocksRaycasts);

            // Interrupting halfway: one frame later the alpha must be below the halfway value but
            // above zero. That shows the fade-out continues from the current alpha rather than
            // jumping back to full.
            fade.FadeOut(true);
            Assert.False(fade.canvasGroup.blocksRaycasts);
            RunSeconds(0.05f);
            Assert.InRange(fade.image.color.a, 0.01f, halfway);

            // Ten more frames cover the whole 0.5 s duration, so the fade-out ends at exactly 0.
            RunSeconds(0.5f);
            Assert.Equal(0f, fade.image.color.a);
        }

        [Fact]
        public void VillagersMoveOrderTakesItsFsmThroughTheMoveActionAndBackToIdle()
        {
            GameObject go = new GameObject("Villager");
            go.SetActive(false);
            VillagerController villager = go.AddComponent<VillagerController>();
            villager.animator = go.AddComponent<Animator>();
            villager.myRenderers = new Renderer[0];
            PlayMakerFSMStateNotifier notifier = go.AddComponent<PlayMakerFSMStateNotifier>();
            villager.fsm = go.AddComponent<PlayMakerFSM>();
            // States and transitions are set on the Fsm before the object is activated. Each state
            // runs its own action followed by a GenericStateChangeAction, and the
            // PlayMakerFSMStateNotifier's StateChanged events fill the entered list.
            Fsm fsm = villager.fsm.Fsm;
            fsm.States = new[]
            {
                State(fsm, "Idle", new CityCharacter.PlayIdleAction()),
                State(fsm, "Move", new CityCharacter.PlayMoveAction())
            };
            // Global transitions fire from any state: startMove leads to Move and setIdle back to
            // Idle.
            fsm.GlobalTransitions = new[] { Transition("startMove", "Move"), Transition("setIdle", "Idle") };
            List<string> entered = new List<string>();
            notifier.StateChanged += (owner, machine, state) => entered.Add(state.Name);

            go.SetActive(true);
            // Activation plus one frame starts the FSM in its first state, so only Idle is
            // recorded.
            Engine.Tick();
            Assert.Equal(new[] { "Idle" }, entered);

            // The move order completes synchronously. Before SetMoveTowards returns, Move has been
            // entered and left again for Idle, the villager stands at the target and the
            // animator's moving flag is cleared.
            villager.SetMoveTowards(new Vector3(3f, 0f, 0f), 1f);
            Assert.Equal(new[] { "Idle", "Move", "Idle" }, entered);
            Assert.Equal(new Vector3(3f, 0f, 0f), go.transform.position);
            Assert.False(villager.animator.GetBool("moving"));

            // Another frame must not start a second move; the FSM stays in Idle.
            Engine.Tick();
            Assert.Equal("Idle", fsm.ActiveState.Name);
        }

        /// <summary>
        /// Builds a named state whose actions run in array order: the given action, then
        /// GenericStateChangeAction.
        /// </summary>
        private static FsmState State(Fsm fsm, string name, FsmStateAction action)
        {
            return new FsmState(fsm) { Name = name, Actions = new[] { action, new GenericStateChangeAction() } };
        }

        /// <summary>
        /// Builds a transition that goes to toState, by name, when an event named eventName is
        /// sent.
        /// </summary>
        private static FsmTransition Transition(string eventName, string toState)
        {
            return new FsmTransition { FsmEvent = new FsmEvent(eventName), ToState = toState };
        }

        [Fact]
        public void SectionedTableShowsHeadersRowsAndFootersInViewAndReusesCellsAsItScrolls()
        {
            // The viewport is 300 by 200; its 200 height decides how many cells are visible in the
            // checks below.
            GameObject table = new GameObject("Table", typeof(RectTransform));
            ((RectTransform)table.transform).sizeDelta = new Vector2(300f, 200f);
            GameObject content = new GameObject("Content", typeof(RectTransform));
            RectTransform contentRect = (RectTransform)content.transform;
            contentRect.SetParent(table.transform, false);
            // With anchors and pivot on the top edge, the content grows downward from the
            // viewport's top.
            contentRect.anchorMin = new Vector2(0f, 1f);
            contentRect.anchorMax = new Vector2(1f, 1f);
            contentRect.pivot = new Vector2(0.5f, 1f);
            content.AddComponent<VerticalLayoutGroup>();
            ScrollRect scrollRect = table.AddComponent<ScrollRect>();
            scrollRect.content = contentRect;
            TableView tableView = table.AddComponent<TableView>();
            SectionedTableView sectioned = table.AddComponent<SectionedTableView>();
            // Three sections with 2, 0 and 20 rows. The empty middle section gets neither a header
            // nor a footer in the table's rows, and the expected indices depend on that.
            Sections sections = new Sections(new[] { 2, 0, 20 });
            sectioned.dataSource = sections;

            sectioned.ReloadData();
            Engine.Tick();

            // Header 30, rows 40, footer 10: 200 high shows H0 R0.0 R0.1 F0 H2 R2.0 R2.1; section 1 has no rows.
            Assert.Equal(0, tableView.visibleRowRange.from);
            Assert.Equal(7, tableView.visibleRowRange.count);
            Assert.Equal("H0", tableView.GetCellAtRow(0).name);
            Assert.Equal("F0", tableView.GetCellAtRow(3).name);
            Assert.Equal("H2", tableView.GetCellAtRow(4).name);
            Assert.Equal("R2.1", tableView.GetCellAtRow(6).name);
            Assert.Equal(4, sections.rowCellsMade);

            // Row 2.k spans 150 + 40k to 190 + 40k (H0 30, two rows 80, F0 10, H2 30) and sits at
            // table index 5 + k. At 600, row 2.11 (590 to 630) is the first visible and row 2.16
            // (790 to 830) the last, giving table rows 16 to 21.
            sectioned.scrollY = 600f;
            Engine.Tick();

            // 600 to 800 holds rows 2.11 to 2.16 (table rows 16 to 21); the four row cells scrolled out are reused.
            Assert.Equal(16, tableView.visibleRowRange.from);
            Assert.Equal(6, tableView.visibleRowRange.count);
            Assert.Equal("R2.11", tableView.GetCellAtRow(16).name);
            // R0.0 at table row 1 is now out of view, so no cell is held for it.
            Assert.Null(tableView.GetCellAtRow(1));
            // Six rows are visible: four reuse released cells and two are new, so 4 + 2 = 6 cells
            // made in all.
            Assert.Equal(6, sections.rowCellsMade);
            // The offset set above is still reported as given after the layout pass.
            Assert.Equal(600f, sectioned.scrollY);
        }

        /// <summary>
        /// Data source with a fixed row count per section, constant heights (header 30, row 40,
        /// footer 10 for section 0 only) and cells named after their position so the test can tell
        /// them apart. It counts only the row cells it has to create.
        /// </summary>
        private sealed class Sections : ISectionedTableViewDataSource
        {
            private readonly int[] rows;
            public int rowCellsMade;

            public Sections(int[] rows)
            {
                this.rows = rows;
            }

            public int GetNumberOfSections(SectionedTableView tableView)
            {
                return rows.Length;
            }

            public int GetNumberOfRowsInSection(SectionedTableView tableView, int section)
            {
                return rows[section];
            }

            public float GetSectionHeaderHeight(SectionedTableView tableView, int section)
            {
                return 30f;
            }

            public float GetSectionFooterHeight(SectionedTableView tableView, int section)
            {
                return section == 0 ? 10f : 0f;
            }

            public float GetHeightForRow(SectionedTableView tableView, int section, int row)
            {
                return 40f;
            }

            public TableViewCell GetSectionHeader(SectionedTableView tableView, int section)
            {
                return Cell(tableView, "Header", "H" + section);
            }

            public TableViewCell GetSectionFooter(SectionedTableView tableView, int section)
            {
                return Cell(tableView, "Footer", "F" + section);
            }

            public TableViewCell GetCellForRow(SectionedTableView tableView, int section, int row)
            {
                return Cell(tableView, "Row", "R" + section + "." + row);
            }

            /// <summary>
            /// Asks the table for a recycled cell of the same kind first. Only when none is free
            /// does it create one, tag it with the kind as its reuse identifier so it can be
            /// recycled later, and count it if it is a row. The name is set either way, so a reused
            /// cell takes the name of its new position.
            /// </summary>
            private TableViewCell Cell(SectionedTableView tableView, string kind, string name)
            {
                TableViewCell cell = tableView.GetReusableCell(kind);
                if (cell == null)
                {
                    cell = new GameObject(kind, typeof(RectTransform)).AddComponent<TableViewCell>();
                    cell.cellReuseIdentifier = kind;
                    if (kind == "Row")
                    {
                        rowCellsMade++;
                    }
                }
                cell.name = name;
                return cell;
            }
        }
    }
}
