/*
 * Listens on the ECR TLV callback server and turns incoming requests into flags that a caller
 * polls. onResponse logs each request and ignores any channel other than the incoming one. It
 * answers an INFO-type operation by storing its timeout in seconds, and any other operation by
 * replying OK and marking the transaction done. A caller reads isRequest and getExtendTo, then
 * calls resetRequestReceived so the next request can be seen.
 */
using Microsoft.Extensions.Logging;
using soldetec;

namespace HardwareAccess
{
  internal class PosPrintListener : TLVCallbackServerCs
  {
    private const int EcrTlvChannel = EcrConstantsCs.IncomingChannel;
    private const ushort OperationTag = EcrConstantsCs.TagOperation;
    private const ushort FunctionTag = EcrConstantsCs.TagCode;
    private const ushort TimeoutTag = EcrConstantsCs.TagValue;
    private const ushort ResultTag = EcrConstantsCs.TagStatus;

    private readonly ILogger _logger;
    /// <summary>
    /// Set only after an INFO request carries a function and a timeout that parses; cleared by
    /// resetRequestReceived.
    /// </summary>
    private bool requestReceived = false;
    private int extendToSec = 0;
    private bool txnDone = false;
    /// <summary>
    /// writeText forwards text only while this is non-null; otherwise the messages are dropped.
    /// </summary>
    private OnUiMessage? uiMessage = null;

    public PosPrintListener(ILogger logger)
    {
      _logger = logger;
    }

    public override void onError(int errCode)
    {
    }

    public void writeText(string text)
    {
      if (uiMessage != null)
        uiMessage.writeText(text);
    }

    public override void onResponse(TLVContainerCs request, TLVContainerCs response, int channelId)
    {
      writeText("onResponse: received:");
      TLVContainerPrinting.printContainer(_logger, request, uiMessage);
      if (EcrTlvChannel == channelId)
      {
        string? operation = request.getString(OperationTag);

        if (operation == null)
        {
          writeText("Invalid operation");
          response.add(ResultTag, EcrConstantsCs.StatusInvalidMsg);
          return;
        }

        writeText("Operation " + operation);
        // An INFO request that passes all checks gets no result tag added here. Each failure adds
        // StatusInvalidMsg and leaves requestReceived and extendToSec unchanged.
        if (operation.Equals(EcrConstantsCs.TrxInfo))
        {
          int? function = request.getInt32(FunctionTag);
          if (!function.HasValue)
          {
            writeText("Invalid function");
            response.add(ResultTag, EcrConstantsCs.StatusInvalidMsg);
            return;
          }

          string? timeout = request.getString(TimeoutTag);
          if (timeout == null)
          {
            writeText("Invalid timeout value");
            response.add(ResultTag, EcrConstantsCs.StatusInvalidMsg);
            return;
          }

          try
          {
            // A timeout of "30" gives extendToSec 30; "abc" lands in the FormatException handler
            // below.
            extendToSec = Int32.Parse(timeout);
            requestReceived = true;
          }
          catch (FormatException)
          {
            writeText($"Unable to parse timeout value '{timeout}'");
            response.add(ResultTag, EcrConstantsCs.StatusInvalidMsg);
          }
        }
        else
        {
          response.add(ResultTag, EcrConstantsCs.StatusOk);
          // Stays true once set; no method here clears it.
          txnDone = true;
        }
      }
    }

    public bool isRequest()
    {
      return requestReceived;
    }

    public bool isTxnDone()
    {
      return txnDone;
    }

    /// <summary>
    /// Clears the flag an INFO request with a valid timeout raises.
    /// </summary>
    public void resetRequestReceived()
    {
      if (requestReceived)
      {
        requestReceived = false;
      }
    }

    public int getExtendTo()
    {
      return extendToSec;
    }

  }
}
