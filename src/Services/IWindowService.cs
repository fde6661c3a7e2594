/*
 * Contract for reading, setting, toggling and watching fullscreen state, and exiting.
 */
using System;

namespace Melrizo.Services;

public interface IWindowService
{
    bool IsFullscreen { get; }

    event EventHandler FullscreenChanged;

    void SetFullscreen(bool fullscreen);

    void ToggleFullscreen();

    void Exit();
}
