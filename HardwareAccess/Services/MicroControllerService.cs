/*
 * Drives a microcontroller board over a serial line with short text commands, each answered by one
 * line. Motor moves, motor power, stapler power, board init and counter reset each write a line,
 * treat a reply of "K" as success and throw HardwareAccessException otherwise. QueryStatus sends
 * "S0?", parses the JSON reply into MicroControllerStatus, and reconnects and retries when the
 * port is closed; WaitForPaperStatusChange polls it. InitSerial must run first to open the
 * configured port, because the constructor only creates an unconfigured SerialPort.
 */
using System;
using System.Diagnostics;
using System.IO.Ports;
using Newtonsoft.Json;
using HardwareAccess.Domain;
using Microsoft.Extensions.Logging;
using HardwareAccess.Exceptions;
using Newtonsoft.Json.Linq;

namespace HardwareAccess.Services
{
  public class MicroControllerService
  {
    private ILogger _logger;
    private readonly ComPortSettings _commSettings;
    private SerialPort _serialPort;
    private string serialCom;
    private bool isReconnecting = false;
    readonly System.Threading.Timer _proximityTimer;
    /// <summary>
    /// Upper bound in milliseconds for WaitForPaperStatusChange.
    /// </summary>
    private int _operation_timeout = 40 * 1000; // 40 seconds
    /// <summary>
    /// Holds one permit. Only QueryStatus and Reconnect take it, so status reads and reconnect
    /// attempts do not overlap on the port.
    /// </summary>
    private SemaphoreSlim lockObject = new SemaphoreSlim(1);

    public MicroControllerService(
        ComPortSettings commSettings, 
        ILogger<MicroControllerService> logger)
    {
      _commSettings = commSettings;
      _logger = logger;
      _serialPort = new SerialPort();      
    }

    ~MicroControllerService()
    {
      _serialPort.Dispose();
    }

    /// <summary>
    /// Returns to the caller at the delay, so the break is still held when the call returns, and
    /// the remaining steps run 100 ms later. Does nothing if the port is closed.
    /// </summary>
    public async void ResetBoard() 
    {
      if (_serialPort != null && _serialPort.IsOpen)
      {
        // Use RTS to reset the board
        _serialPort.RtsEnable = false;
        // Hold a break condition for 100 milliseconds
        _serialPort.BreakState = true;
        await Task.Delay(100);
        _serialPort.BreakState = false;
        // Release the RTS line
        _serialPort.RtsEnable = true;
      }
    }

    public bool InitSerial()
    {
      bool res = false;
      serialCom = _commSettings.MicroControllerCom;
      if (!string.IsNullOrEmpty(serialCom)) {
        try
        {
          _logger.LogDebug("Trying to open command serial on port " + serialCom);
          // Opens at 115200 baud with 8 data bits, no parity and one stop bit, replacing the port
          // made by the constructor. Returns false if no port is configured or opening fails.
          _serialPort = new SerialPort(serialCom, 115200, Parity.None, 8, StopBits.One);
          // ReadLine then throws TimeoutException after 2 s without a full line, and callers below
          // handle it like any other failure.
          _serialPort.ReadTimeout = 2000; // We got no messages for more than 2 seconds. Quickly try to reconnect
          _serialPort.Open();
          res = true;
        }
        catch (Exception ex) {
          _logger.LogError(ex, "Trying to open serial with error.");        
        }
      }
      else
      {
        _logger.LogDebug("No command com found");
      }

      return res;
    }


    /// <summary>
    /// Closes the port and reopens it in a loop until it is open. The isReconnecting flag, checked
    /// under the semaphore, makes a second call that arrives during the loop return at once.
    /// Because the method is async void, it returns to its caller at the first one-second wait, so
    /// callers do not wait for the port to come back.
    /// </summary>
    private async void Reconnect()
    {
      lockObject.Wait();
      try
      {
        if (isReconnecting)
        {
          return;
        }

        _logger.LogDebug("Serial port trying to reconnect.");

        isReconnecting = true;

        try { _serialPort.Close(); }
        catch (Exception ex)
        {
          // Ignore, we will try to open the port later
          _logger.LogDebug("Failed to close serial port: " + ex.Message);
        }

        // Retries once a second with no limit. The semaphore is released while it waits, so a status
        // query meanwhile finds the port closed and fails instead of blocking.
        while (!_serialPort.IsOpen)
        {
          try
          {
            _serialPort.Open();

            if (_serialPort.IsOpen)
            {
              _logger.LogDebug("Serial port reconnected successfully.");
              break;
            }
          }
          catch (Exception ex)
          {
            _logger.LogDebug("Failed to open serial port: " + ex.Message);
          }

          // Add a delay between reconnection attempts to avoid tight loops
          lockObject.Release();
          await Task.Delay(1000); // Wait for 1 second before trying to reconnect
          lockObject.Wait();
        }

        isReconnecting = false;
      }
      finally 
      {
        lockObject.Release();
      }
    }

    /// <summary>
    /// Only a closed port leads to reconnection; a write or read failure on an open port is logged
    /// and rethrown. With the default of 2, the method tries up to three times, calling Reconnect
    /// before each retry. It throws HardwareAccessException once retryCount reaches 0 with the port
    /// still closed.
    /// </summary>
    public MicroControllerStatus QueryStatus(int retryCount = 2)
    {
      lockObject.Wait();
      try
      {
        _logger.LogDebug("Get status");

        if (_serialPort != null && _serialPort.IsOpen)
        {

          try
          {
            _serialPort.WriteLine("S0?");

            var result = _serialPort.ReadLine();
            _logger.LogDebug("Status:" + result);

            return ProcessStatusJson(result);
          }
          catch (Exception ex)
          {
            _logger.LogError(ex, $"Could not query uController status.");
            throw;
          }
        }
      }
      finally 
      {
        // Released before Reconnect runs, so Reconnect can take the semaphore itself.
        lockObject.Release();
      }

      if (retryCount <= 0) throw new HardwareAccessException($"Could not reconnect to query status from uController.");
      else 
      {
        _logger.LogDebug("Get status -> reconnect");
        Reconnect();
        return QueryStatus(retryCount - 1);
      }
    }

    public void SendMotorTo(
      int motorIndex,
      MotorDestinations destination)
    {
      bool result = false;

      if (_serialPort != null && _serialPort.IsOpen)
      {
  
        try
        {
          // Powers the motor first. A failure there is caught below and wrapped again with the
          // move message.
          PowerMotor(motorIndex, 1);
          // The destination is sent as its integer enum value, so motor 2 with a destination whose
          // value is 1 gives "M2R=1".
          _serialPort.WriteLine($"M{motorIndex}R={(int)destination}");

          var response = _serialPort.ReadLine();
          
          if ("K".Equals(response))
            result = true;
        }
        catch (Exception ex)
        {
          throw new HardwareAccessException($"Could not move motor {motorIndex} to {destination}.", ex);
        }
      }

      else
      {
        // Starts a reconnect, but this call still throws below because result stays false.
        Reconnect();
      }

      if (!result) throw new HardwareAccessException($"Could not move motor {motorIndex} to {destination}. Bad response.");
    }

    public void PowerMotor(
      int motorIndex,
      int on = 1)
    {
      bool result = false;

      if (_serialPort != null && _serialPort.IsOpen)
      {

        try
        {
          // Motor 0 with the default of 1 sends "M0U=1". The error text says "on" only for 1; any
          // other value is reported as "off".
          _serialPort.WriteLine($"M{motorIndex}U={on}");

          var response = _serialPort.ReadLine();

          if ("K".Equals(response))
          {
            result = true;
          }
        }
        catch (Exception ex)
        {
          throw new HardwareAccessException($"Could not power {(on == 1 ? "on" : "off")} motor {motorIndex}.", ex);
        }
      }

      else
      {
        Reconnect();
      }

      if (!result) throw new HardwareAccessException($"Could not power {(on == 1 ? "on" : "off")} motor {motorIndex}. Bad response");
    }

    public void PowerStapler(
      bool isOn
     )
    {
      bool result = false;

      if (_serialPort != null && _serialPort.IsOpen)
      {

        try
        {

          int on = isOn ? 1 : 0;

          _serialPort.WriteLine($"R0U={on}");

          var response = _serialPort.ReadLine();

          if ("K".Equals(response))
          {
            result = true;
          }
        }
        catch (Exception ex)
        {
          throw new HardwareAccessException($"Could not turn {(isOn ? "on" : "off")} the power stapler.", ex);
        }
      }

      // Unlike the motor methods, a closed port here, and in the three methods below, throws
      // without starting a reconnect.
      if (!result) throw new HardwareAccessException($"Could not turn {(isOn ? "on" : "off")} the power stapler.");
    }

    public void Dummy()
    {
      bool result = false;

      if (_serialPort != null && _serialPort.IsOpen)
      {
        try
        {
          _serialPort.WriteLine("O");

          var response = _serialPort.ReadLine();

          if ("K".Equals(response))
            result = true;
        }
        catch (Exception ex)
        {
          throw new HardwareAccessException($"Could not execute dummy command.", ex);
        }
      }

      if (!result) throw new HardwareAccessException($"Could not execute dummy command. Bad response.");
    }

    public void InitBoard()
    {
      bool result = false;

      if (_serialPort != null && _serialPort.IsOpen)
      {
        try
        {
          _serialPort.WriteLine($"A");

          var response = _serialPort.ReadLine();

          if ("K".Equals(response))
            result = true;
        }
        catch (Exception ex)
        {
          throw new HardwareAccessException($"Could not initialize uController board.", ex);
        }
      }

      if (!result) throw new HardwareAccessException($"Could not initialize uController board. Bad response.");
    }

    public void ResetPaperCounter()
    {
      bool result = false;

      if (_serialPort != null && _serialPort.IsOpen)
      {
        try
        {
          _serialPort.WriteLine($"B");

          var response = _serialPort.ReadLine();

          if ("K".Equals(response))
            result = true;
        }
        catch (Exception ex)
        {
          throw new HardwareAccessException($"Could not reset paper counter.", ex);
        }
      }

      if (!result) throw new HardwareAccessException($"Could not reset paper counter.");
    }

    /// <summary>
    /// Polls QueryStatus every 500 ms until the given paper sensor matches: status true waits for a
    /// nonzero entry, false for zero. Returns false when the 40 s timeout or the caller's token
    /// cancels a delay. Errors from QueryStatus are not caught and propagate. Because QueryStatus
    /// is synchronous, cancellation is noticed only during the delay.
    /// </summary>
    public async Task<bool> WaitForPaperStatusChange(int sensorIndex, bool status, CancellationToken cancellationToken = default)
    {
      // Create a linked cancellation token source with a timeout
      using (var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
      {
        // The linked source cancels on either the caller's token or the timeout, whichever comes
        // first.
        cts.CancelAfter(_operation_timeout); // Set the timeout

        try
        {
          while (true)
          {
            // Delay before checking the status again
            await Task.Delay(500, cts.Token);

            // Check the current paper sensor status
            var currentStatus = QueryStatus();

            // Return once the sensor matches the requested status
            if (currentStatus != null)
            {
              if ((status && currentStatus.PaperSensors[sensorIndex] != 0) || (!status && currentStatus.PaperSensors[sensorIndex] == 0))
              {
                return true; // Exit the method only when the status matches
              }
            }
          }
        }
        catch (OperationCanceledException)
        {
          // Handle timeout or cancellation
          return false; // Timeout
        }
      }
    }

    /// <summary>
    /// Expects a JSON array whose element 1 is an array of five groups: inputs, motors, status,
    /// heartbeat and counters. Only inputs and counters are read. A JsonException is written to
    /// Trace and rethrown.
    /// </summary>
    private MicroControllerStatus ProcessStatusJson(string json)
    {
      var microControllerStatus = new MicroControllerStatus();
      try
      {
        JArray doc = JArray.Parse(json);

        JArray statusArr = (JArray)doc[1];

        JArray inputs = (JArray)statusArr[0];
        JArray motors = (JArray)statusArr[1];
        JArray status = (JArray)statusArr[2];
        JArray heartBeat = (JArray)statusArr[3];
        JArray counters = (JArray)statusArr[4];

        for (int i = 0; i < microControllerStatus.PaperSensors.Length; i++)
        {
          // Each entry keeps the masked bit, not 0 or 1. With inputs[1] = 0x0105, PaperSensors[0]
          // is 1 and PaperSensors[2] is 4, so callers test for nonzero.
          microControllerStatus.PaperSensors[i] = (int)inputs[1] & (1 << (i));
        }

        for (int i = 0; i < microControllerStatus.PresenceSensors.Length; i++)
        {
          // Presence sensors start at bit 8, so with 0x0105 PresenceSensors[0] is 256.
          microControllerStatus.PresenceSensors[i] = (int)inputs[1] & (1 << (i + 8));
        }

        microControllerStatus.PageCounter = (int)counters[3];

        // A fifth counter is optional; without it the depth is reported as -1.
        if (counters.Count > 4)
        {
          microControllerStatus.DepthSensorMm = (int)counters[4];
        }
        else
        {
          microControllerStatus.DepthSensorMm = -1;
        }
        
      }
      catch (JsonException ex)
      {
        // A garbled line is rethrown, so no all-zero status stands in for it.
        Trace.WriteLine(ex);
        throw;
      }

      return microControllerStatus;
    }
  }
}
