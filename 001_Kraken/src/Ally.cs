/*
 * Extends BaseAlly<User> with a group tag, an optional group id, and eight integer attack
 * multipliers, one per biome.
 */
using UnityEngine;

public class Ally : BaseAlly<User> {
  public string groupTag;
  /// <summary>
  /// Nullable, so it can be left unset.
  /// </summary>
  public int? groupId;

  public int biome1AttackMultiplier;
  public int biome2AttackMultiplier;
  public int biome3AttackMultiplier;
  public int biome4AttackMultiplier;
  public int biome5AttackMultiplier;
  public int biome6AttackMultiplier;
  public int biome7AttackMultiplier;
  public int biome8AttackMultiplier;
}
