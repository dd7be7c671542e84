namespace HardwareAccess
{
  /// <summary>
  /// Receives the text lines that the POS callbacks and the TLV printer write.
  /// </summary>
  public interface OnUiMessage
  {
    void writeText(string text);
  }
}
