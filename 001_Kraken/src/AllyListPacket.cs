/*
 * Serializable data holder whose only content is a list of Ally.
 */
using System;
using System.Collections.Generic;
using JALMELIO;
using JALMELIO.Utility;

[Serializable]
public class AllyListPacket
{
	public List<Ally> allies;
}
