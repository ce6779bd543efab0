namespace InteractV.Enums
{
    /// <summary>
    /// Hidden default texts of a gang profile (notify icon, SMS sender, group type, relationship
    /// group and speech bank). Their text is missing data, so each is a blank placeholder; the
    /// profile's users fall back where a blank value matters.
    /// </summary>
    public static class VehicleNames
    {
        public static readonly string BackupIcon = "";
        public static readonly string SalOperations = "";
        public static readonly string BallasGroup = "";
        public static readonly string EnemyGroup = "";
    }
}
