/*
 * Declares read-only device id, model and version, plus a bool-returning sound player.
 */
using System;

namespace SocialCam
{
    public interface IDeviceInfo
    {
        String Id { get; }
        String Model { get; }
        String Version { get; }
        bool PlaySound(String filename);


    }
}
