/*
 * Chat menu modes: GLOBAL, GROUP and DIPLOMACY, numbered from 1.
 */
using UnityEngine;
using UnityEngine.UI;

public enum ChatMenuMode
{
    GLOBAL = 1,
    GROUP = 2,
    DIPLOMACY = 3
}
