/*
 * Opens a player's profile dialog and totals the local player's power. ProfileLink shows the
 * dialog at once for the signed-in user; for anyone else it first fetches that user's packet while
 * an activity indicator runs on the top HUD. GetPower starts from the POWER attribute queried from
 * AttributeStore. It then adds, for every troop type held in the city and in each march, the
 * quantity times that type's power from the tech tree.
 */
using System.Collections.Generic;
using UnityEngine;
using System;

public class ProfileService : AbstractPointsService
{
    public static void ProfileLink(int userId)
    {
        if (userId == UserStore.Instance.gameUser.userId)
        {
            KrakenScreenController.Instance.ShowDialog<ProfileDialogController>();
        }
        else
        {
            // The same HUD object starts the indicator, stops it in the success callback and is
            // handed to the default failure callback.
            GameObject gameObjectToAttachActivityIndicator = KrakenScreenController.Instance.topHud.gameObject;
            ActivityIndicatorController.StartActivityIndicator(gameObjectToAttachActivityIndicator, true);
            UserManager.GetOtherUserPacket(userId, delegate (OtherUserPacket userPacket)
            { 
                ActivityIndicatorController.StopActivityIndicator(gameObjectToAttachActivityIndicator);
                KrakenScreenController.Instance.ShowDialog<ProfileDialogController>(userPacket);
            }, KrakenUtility.GetDefaultFailureCallback(gameObjectToAttachActivityIndicator));
        }
    }

    public static UInt64 GetPower()
    {
        UInt64 power = 0;
        power = (UInt64)Singleton<AttributeStore>.Instance.Query(AttributeType.POWER, 0f,
            AttributeContext.POWER_ALL, AttributeTarget.GENERAL, AttributeModifier.ALL);

        TechTreeDictionary<int, Troop> troops = Singleton<TechTreeStore>.Instance.techTree.troops;

        foreach (KeyValuePair<int, UInt64> cityTroopQuantity in Singleton<TroopStore>.Instance.cityTroops)
        {
            Troop troop = null;
            // A troop id missing from the tech tree leaves troop null and adds nothing. For
            // example, 10 troops of a type with power 3 add 30.
            troops.TryGetValue(cityTroopQuantity.Key, out troop);

            if (troop != null)
            {
                power += cityTroopQuantity.Value * (UInt64)troop.power;
            }
        }
        foreach (Dictionary<int, UInt64> marchTroops in Singleton<TroopStore>.Instance.marchTroops.Values)
        {
            foreach (KeyValuePair<int, UInt64> marchTroopQuantity in marchTroops)
            {
                Troop troop = null;
                troops.TryGetValue(marchTroopQuantity.Key, out troop);

                if (troop != null)
                {
                    power += marchTroopQuantity.Value * (UInt64)troop.power;
                }
            }
        }

        return power;
    }

}
