/*
 * Exposes a RewardDisplayOrder asset, set on the component, to other scene code.
 */
using Kraken;
using UnityEngine;

namespace Kraken.Utility
{
    public class ScriptableObjectContainer : MonoBehaviour
    {
        public RewardDisplayOrder rewardDisplayOrder;
    }
}
