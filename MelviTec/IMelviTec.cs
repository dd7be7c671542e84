/*
 * Declares the device operations callers use: opening and closing the scanner and deposit doors,
 * scanning documents and identity cards, POS payment, signature capture, printing, resetting the
 * mechanics and single motor moves. Each long operation returns a Task and takes a
 * CancellationToken. Proximity changes arrive through ProximityStatusUpdate while the proximity
 * timer runs.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using HardwareAccess.Domain;
using HardwareAccess.Services;

namespace MelviTec
{
    public interface IMelviTec
    {
        event Action<bool> ProximityStatusUpdate;

        Task OpenScannerDoor(CancellationToken token);

        Task CloseScannerDoor(CancellationToken token);

        Task<FileScan[]> ScanDocument(CancellationToken token);

        Task<FileScan> ScanIdentityCard(CancellationToken token);

        Task<bool> PayWithPos(long amount, long crn, uint currencyCode, CancellationToken token);

        Task<FileScan> ReadSignature(CancellationToken token);

        Task OpenDepositDoor(CancellationToken token);

        Task CloseDepositDoor(CancellationToken token);

        Task ResetMechanics(CancellationToken token);

        Task PrintDocument(Stream pdfContent, CancellationToken token);

        Task PrintAndDeposit(Stream pdfContent, CancellationToken token);

        void StartProximityTimer();

        void StopProximityTimer();

        int MeasureDocumentDepthMm();

        bool? CheckProximityPresence();

        Task SendMotorWithDelay(int motorIndex, MotorDestinations destination, TimeSpan delay = default);
    }
}
