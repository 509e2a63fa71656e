/*
 * Scene loading hooks: start an internal load that returns a status list, enable, disable and
 * unload.
 */
using System.Collections.Generic;

public interface ISceneLoadingController
{
    List<LoadingStatus> StartInternalSceneLoad();

    void EnableScene();

    void DisableScene();

    void StartInternalSceneUnload();
}
