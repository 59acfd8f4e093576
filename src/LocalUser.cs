global using LocalUser = MakerAssets.LocalUser;
using System;
using System.IO;
using System.Text;

// A local user's offline password, read back from the secret its .user file keeps.
public static class LocalUserPassword
{
    extension(MakerAssets.LocalUser user)
    {
        public string password
        {
            get
            {
                string path = user.rootPath + user.id + ".user";
                if (!File.Exists(path)) return null;
                UserInfo info = new UserInfo();
                info.Deserialize(File.ReadAllBytes(path));
                return info.secret == null ? null : Encoding.UTF8.GetString(Convert.FromBase64String(info.secret));
            }
        }
    }
}
