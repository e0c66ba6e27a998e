namespace BitMap.Protocol
{
    /// <summary>
    /// A setting page model whose browsable properties CommonSetting.SetReadOnly(obj, bool) locks
    /// or unlocks all together.
    /// </summary>
    public class DataBitmap : CommonSetting
    {
    }
}
