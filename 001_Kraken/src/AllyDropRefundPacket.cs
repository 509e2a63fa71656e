/*
 * Serializable data holder whose only content is a long amount.
 */
using System;
using JALMELIO;
using JALMELIO.Utility;

[Serializable]
public class AllyDropRefundPacket
{
	public long amount;
}
