/*
 * Declares local string settings keyed by string, with bool results for update and removal.
 */
using System;

namespace SocialCam
{
    public interface IPreference
    {
        String GetLocalSettingValue(String key);

        bool IsLocalSettingKeyExits(String key);

        bool UpdateLocalSetting(String key, String value);

        bool RemoveLocalSettingKey(String key);
    }
}
