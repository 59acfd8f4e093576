global using EnuDesignLoadReason = DesignManager.DesignLoadReason;
