using JALMELIO.Observation;
using JALMELIO.UI;
using UnityEngine;

/// <summary>
/// HUD warning shown while a hostile march (not the player's, not the clan's, on its way out) heads
/// for the player's city. Others observe it to react to the start and end of an attack.
/// </summary>
public class AttackIndicatorController : AbstractViewController
{
    public GameObject indicator;

    private readonly SimpleObservable observable = new SimpleObservable();
    private bool _hasIncomingAttack;

    public bool hasIncomingAttack
    {
        get { return _hasIncomingAttack; }
    }

    public void Observe(ObserverCallback callback)
    {
        observable.Observe(callback);
    }

    public void RemoveObservation(ObserverCallback callback)
    {
        observable.RemoveObservation(callback);
    }

    protected override void Start()
    {
        base.Start();
        Singleton<RealmStore>.Instance.marches.Observe(UpdateAttackStatus);
        UpdateAttackStatus();
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        if (Singleton<RealmStore>.Instance != null)
        {
            Singleton<RealmStore>.Instance.marches.RemoveObservation(UpdateAttackStatus);
        }
    }

    private static bool IsIncomingAttack(March march, int userId)
    {
        if (march.returning || march.OwnedByMeOrMyClan)
        {
            return false;
        }
        if (march.marchType != MarchType.USER_OFFENSIVE_STATIC && march.marchType != MarchType.USER_OFFENSIVE_DYNAMIC && march.marchType != MarchType.USER_SCOUTING)
        {
            return false;
        }
        // Marches to a player's city carry the player's user id as the site's object id.
        return march.destinationSiteObjectType.GetValueOrDefault() == (int)SiteType.USER_CITY
            && march.destinationSiteObjectId.GetValueOrDefault() == userId;
    }

    public void UpdateAttackStatus()
    {
        bool incoming = false;
        GameUser user = UserStore.Instance.gameUser;
        if (user != null)
        {
            foreach (March march in Singleton<RealmStore>.Instance.marches.Values)
            {
                if (IsIncomingAttack(march, user.userId))
                {
                    incoming = true;
                    break;
                }
            }
        }

        if (indicator != null)
        {
            indicator.SetActive(incoming);
        }
        if (incoming != _hasIncomingAttack)
        {
            _hasIncomingAttack = incoming;
            observable.NotifyObservers();
        }
    }
}
