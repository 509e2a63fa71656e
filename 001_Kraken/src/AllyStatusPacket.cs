/*
 * Serializable data holder whose only content is one Ally object.
 */
using System;
using JALMELIO;
using JALMELIO.Utility;

[Serializable]
public class AllyStatusPacket
{
	public Ally ally;
}
