/*
 * Gives Energy models a timer id, which is their energyType, and a factory for EnergyTimerTracker.
 */
using UnityEngine;

namespace Kraken.Timer
{
	public static class EnergyTimerExtension
	{
        public static int GetID(this Energy model)
        {
            return model.energyType;
        }

        public static AbstractTimerTracker CreateTracker(this Energy model, int id)
		{
            return new EnergyTimerTracker(id, model);
		}
	}
}
