/*
 * Component that keeps one EventQuestCompetitionDriver per competition instance in the configured
 * groups. StartFactory subscribes to both store collections, runs a pass at once and repeats it on
 * a timer. Each pass creates and registers drivers for new instance ids and updates every listed
 * driver with its instance and progress. It then removes drivers whose instances are no longer
 * listed.
 */
using System.Collections.Generic;
using System.Linq;

using JALMELIO.Observation;

using UnityEngine;

public class EventQuestCompetitionDriverFactory : BaseQuestDriverFactory
{
    public float endingWarningTime;
    public float beginningWarningTime;

    public int[] competitionGroupFilter;

    public override void StartFactory(BaseQuestHudController controller)
    {
        base.StartFactory(controller);

        Singleton<CompetitionStore>.Instance.competitionInstances.Observe(OnCompetitionUpdate);
        Singleton<CompetitionStore>.Instance.competitionProgresses.Observe(OnCompetitionUpdate);
        OnCompetitionUpdate();

        // Half the shorter warning window, e.g. 300 and 60 give 30 s, so polling runs at least
        // twice within either window.
        float repeatRate = Mathf.Min(endingWarningTime, beginningWarningTime) / 2;

        // The method is named as a string and must match OnCompetitionUpdate.
        InvokeRepeating("OnCompetitionUpdate", repeatRate, repeatRate);
    }

    public void OnCompetitionUpdate()
    {
        // Instance ids seen in this pass, used below to drop stale drivers.
        HashSet<int> currentDrivers = new HashSet<int>();

        foreach (int group in competitionGroupFilter)
        {
            HashSet<CompetitionInstance> competitionInstances;

            if (!Singleton<CompetitionStore>.Instance.competitionGroupInstances.TryGetValue(group, out competitionInstances))
            {
                continue;
            }


            foreach (CompetitionInstance competitionInstance in competitionInstances)
            {
                UserCompetition competition = null;
                Singleton<CompetitionStore>.Instance.competitionProgresses.TryGetValue(competitionInstance.instanceId, out competition);

                BaseQuestDriver currentDriver = null;
                if (!activeDrivers.TryGetValue(competitionInstance.instanceId, out currentDriver))
                {
                    currentDriver = new EventQuestCompetitionDriver(endingWarningTime, beginningWarningTime);
                    controller.AddDriver(currentDriver);

                    activeDrivers[competitionInstance.instanceId] = currentDriver;
                }

                ((EventQuestCompetitionDriver)currentDriver).UpdateCompetition(competitionInstance, competition);
                currentDrivers.Add(competitionInstance.instanceId);
            }
        }



        // Loops over a copy of the keys so entries can be removed during the loop.
        foreach (int instanceId in new List<int>(activeDrivers.Keys))
        {
            if (!currentDrivers.Contains(instanceId))
            {
                BaseQuestDriver driver = activeDrivers[instanceId];
                activeDrivers.Remove(instanceId);
                controller.RemoveDriver(driver);
            }

        }
    }
}
