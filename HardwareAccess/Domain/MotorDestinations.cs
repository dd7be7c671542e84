namespace HardwareAccess.Domain
{
    /// <summary>
    /// Positions a motor can be sent to; the value is the number the board takes in M{i}R=.
    /// </summary>
    public enum MotorDestinations
    {
        Start = 0,
        LimitSwitch1 = 1,
        LimitSwitch2 = 2,
        LimitSwitch3 = 3
    }
}
