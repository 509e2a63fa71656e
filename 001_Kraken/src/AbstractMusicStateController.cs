/*
 * Abstract component contract for starting and stopping a music state.
 */
using UnityEngine;
using HutongGames.PlayMaker;

public abstract class AbstractMusicStateController : MonoBehaviour
{
    public abstract void Play();

    public abstract void Stop();
}
