global using LocalUser = MakerAssets.LocalUser;
