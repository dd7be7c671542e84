/*
 * Logs the contents of a TLV container for diagnostics. printContainer logs a fixed list of tags
 * twice: first as hex bytes with a printable-ASCII column, then decoded as UTF-8, with a dashed
 * line between the two. A tag absent from the container logs an empty string.
 */
using Microsoft.Extensions.Logging;
using soldetec;
using System.Text;


namespace HardwareAccess
{
  internal class TLVContainerPrinting
  {
    public static void printContainer(ILogger logger, TLVContainerCs container, OnUiMessage? uiMessage)
    {
      logger.LogInformation(tagDataToHexStr(container, EcrConstantsCs.TagOperation));
      logger.LogInformation(tagDataToHexStr(container, EcrConstantsCs.TagCrn));
      logger.LogInformation(tagDataToHexStr(container, EcrConstantsCs.TagAmount));
      logger.LogInformation(tagDataToHexStr(container, EcrConstantsCs.TagCurrency));
      logger.LogInformation(tagDataToHexStr(container, EcrConstantsCs.TagResult));
      logger.LogInformation(tagDataToHexStr(container, EcrConstantsCs.TagResponseCode));
      logger.LogInformation(tagDataToHexStr(container, EcrConstantsCs.TagCode));
      logger.LogInformation(tagDataToHexStr(container, EcrConstantsCs.TagValue));
      logger.LogInformation(tagDataToHexStr(container, EcrConstantsCs.TagRrn));
      logger.LogInformation(tagDataToHexStr(container, EcrConstantsCs.TagCancel));
      logger.LogInformation(tagDataToHexStr(container, EcrConstantsCs.TagDialogResult));
      logger.LogInformation(tagDataToHexStr(container, EcrConstantsCs.TagStatus));
      logger.LogInformation(tagDataToHexStr(container, EcrConstantsCs.TagCustomTlv));

      logger.LogInformation("-----------");

      logger.LogInformation(tagDataToUtf8Str(container, EcrConstantsCs.TagOperation));
      logger.LogInformation(tagDataToUtf8Str(container, EcrConstantsCs.TagCrn));
      logger.LogInformation(tagDataToUtf8Str(container, EcrConstantsCs.TagAmount));
      logger.LogInformation(tagDataToUtf8Str(container, EcrConstantsCs.TagCurrency));
      logger.LogInformation(tagDataToUtf8Str(container, EcrConstantsCs.TagResult));
      logger.LogInformation(tagDataToUtf8Str(container, EcrConstantsCs.TagResponseCode));
      logger.LogInformation(tagDataToUtf8Str(container, EcrConstantsCs.TagCode));
      logger.LogInformation(tagDataToUtf8Str(container, EcrConstantsCs.TagValue));
      logger.LogInformation(tagDataToUtf8Str(container, EcrConstantsCs.TagMessage));
      logger.LogInformation(tagDataToUtf8Str(container, EcrConstantsCs.TagReceipt));
    }

    /// <summary>
    /// Builds "Tag:" with the tag as four hex digits, then the byte length in hex, each byte as
    /// "0x" plus two hex digits, and finally " | " with the bytes as text. For tag 0x001f holding
    /// 0x41 0x0A the line reads "Tag:001f Len:2 Data:0x41 0x0a  | A.".
    /// </summary>
    private static string tagDataToHexStr(TLVContainerCs container, ushort tag)
    {
      var data = container.get(tag);
      if (data != null)
      {
        // Sized for five characters per byte of the hex column plus a margin; the builder grows if
        // the text column makes it longer.
        StringBuilder sb = new StringBuilder(100 + data.Length * 5);
        sb.AppendFormat("Tag:{0:x4} ", tag);
        // The length is printed in hex too, so 26 bytes print as "1a".
        sb.AppendFormat("Len:{0:x1} ", data.Length);
        sb.Append("Data:");
        foreach (byte b in data)
          sb.AppendFormat("0x{0:x2} ", b);
        sb.Append(" | ");
        foreach (byte b in data)
        {
          // Only printable ASCII, 0x20 to 0x7E, is shown as itself; every other byte shows as a
          // dot.
          if (b >= 0x20 && b <= 0x7e)
            sb.Append((char)b);
          else
            sb.Append(".");
        }
        return sb.ToString();
      }
      return "";
    }

    private static string tagDataToUtf8Str(TLVContainerCs container, ushort tag)
    {
      var data = container.get(tag);
      if (data != null)
      {
        // Len below is the byte count, which can exceed the character count; for example, "é" is
        // two UTF-8 bytes.
        string tmp = Encoding.UTF8.GetString(data);
        StringBuilder sb = new StringBuilder(100 + tmp.Length);
        sb.AppendFormat("Tag:{0:x4} ", tag);
        sb.AppendFormat("Len:{0:x1} ", data.Length);
        sb.Append("Data:");
        sb.Append(tmp);
        // Each entry ends with a line terminator, unlike the hex form.
        sb.AppendLine();
        return sb.ToString();
      }
      return "";
    }
  }
}
