/*
 * Serializable data holder carrying a single Ally as updatedAlly.
 */
using System;
using JALMELIO;
using JALMELIO.Utility;

[Serializable]
public class AllyUpdate
{
	public Ally updatedAlly;
}
