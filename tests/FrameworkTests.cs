using System;
using System.Collections.Generic;
using JALMELIO.Prerequisite;
using JALMELIO.UI;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Tests
{
    /// <summary>The framework's rules as the game uses them: pooled items reused, prerequisites evaluated.</summary>
    [Collection("Engine")]
    public class FrameworkTests : IDisposable
    {
        public FrameworkTests()
        {
            Engine.Reset();
        }

        public void Dispose()
        {
            Engine.Reset();
        }

        /// <summary>The collection view's item pool, set up as CollectionView sets it up.</summary>
        private static ObjectPool NewCollectionItemPool()
        {
            GameObject poolObject = new GameObject("CollectionItemPool");
            poolObject.SetActive(false);
            ObjectPool pool = poolObject.AddComponent<ObjectPool>();
            pool.pooledObject = new GameObject("CollectionItem");
            pool.pooledObject.AddComponent<RectTransform>();
            pool.pooledObject.AddComponent<CollectionViewItem>().reparentOnReturn = false;
            pool.pooledObject.SetActive(false);
            pool.grows = true;
            poolObject.SetActive(true);
            return pool;
        }

        [Fact]
        public void CollectionItemGivenBackIsSwitchedOffAndHandedOutAgain()
        {
            ObjectPool pool = NewCollectionItemPool();

            CollectionViewItem first = pool.GetObject<CollectionViewItem>();
            CollectionViewItem second = pool.GetObject<CollectionViewItem>();
            Assert.NotSame(first, second);
            Assert.True(first.gameObject.activeSelf);

            Assert.True(first.Destroy());
            Assert.False(first.gameObject.activeSelf);
            Assert.Equal(-1, first.index);

            Assert.Same(first, pool.GetObject<CollectionViewItem>());
            Assert.True(first.gameObject.activeSelf);

            pool.Reset();
            Assert.False(first.gameObject.activeSelf);
            Assert.False(second.gameObject.activeSelf);
            CollectionViewItem again = pool.GetObject<CollectionViewItem>();
            Assert.True(again == first || again == second);
        }

        [Fact]
        public void DisplayOverrideConditionComparesTheValueWithItsOperand()
        {
            PrerequisiteDisplayOverrideItem item = JsonConvert.DeserializeObject<PrerequisiteDisplayOverrideItem>(
                "{\"title\": \"Town hall\", \"prerequisite_id\": 7, \"operand\": 5, \"prereq_type\": \"GREATER_EQUAL\"}",
                JsonSerializationUtility.SerializerSettings);
            BasicPrerequisite condition = item.asBasic();

            int key = 0;
            int value = 0;
            Assert.False(condition.Eval(new Dictionary<int, int> { { 7, 4 } }, ref key, ref value));
            Assert.Equal(7, key);
            Assert.Equal(5, value);
            Assert.True(condition.Eval(new Dictionary<int, int> { { 7, 5 } }, ref key, ref value));
            // A value the player does not have counts as 0.
            Assert.False(condition.Eval(new Dictionary<int, int>(), ref key, ref value));

            // Without a comparison the override accepts any value.
            BasicPrerequisite any = JsonConvert.DeserializeObject<PrerequisiteDisplayOverrideItem>(
                "{\"prerequisite_id\": 7, \"operand\": 5}", JsonSerializationUtility.SerializerSettings).asBasic();
            Assert.True(any.Eval(new Dictionary<int, int>(), ref key, ref value));
        }
    }
}
