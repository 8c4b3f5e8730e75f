/*
 * STAND-IN for ADLINK's PCI-DASK driver and its DIO card, which can't be had on these machines.
 * It is not the driver: it holds one registered card's input and output port in memory, so that
 * RealDioBoard runs without the hardware. InputLines stands for the input lines that the
 * fixture's switches drive; a test sets it. The card-type values are this stand-in's own.
 */
public static class DASK
{
    public const ushort PCI_7230 = 1;
    public const ushort PCI_7432 = 2;
    public const ushort PCI_7433 = 3;
    public const ushort PCI_7434 = 4;
    public const ushort PCI_7250 = 5;

    private const short ErrorCardNotRegistered = -1;
    private const short ErrorInvalidPort = -2;

    /// <summary>Input port 0, one bit per input line.</summary>
    public static volatile uint InputLines;

    private static readonly object _lock = new object();
    private static uint _outputLines;
    private static int _registeredCard = -1;

    public static short Register_Card(ushort cardType, ushort cardNum)
    {
        lock (_lock)
        {
            _registeredCard = cardNum;
            return (short)cardNum;
        }
    }

    public static short Release_Card(ushort cardNumber)
    {
        lock (_lock)
        {
            if (cardNumber != _registeredCard) return ErrorCardNotRegistered;
            _registeredCard = -1;
            return 0;
        }
    }

    public static short DI_ReadPort(ushort cardNumber, ushort port, out uint value)
    {
        lock (_lock)
        {
            value = 0;
            short check = CheckPort(cardNumber, port);
            if (check < 0) return check;
            value = InputLines;
            return 0;
        }
    }

    public static short DO_ReadPort(ushort cardNumber, ushort port, out uint value)
    {
        lock (_lock)
        {
            value = 0;
            short check = CheckPort(cardNumber, port);
            if (check < 0) return check;
            value = _outputLines;
            return 0;
        }
    }

    public static short DO_WritePort(ushort cardNumber, ushort port, uint value)
    {
        lock (_lock)
        {
            short check = CheckPort(cardNumber, port);
            if (check < 0) return check;
            _outputLines = value;
            return 0;
        }
    }

    private static short CheckPort(ushort cardNumber, ushort port)
    {
        if (cardNumber != _registeredCard) return ErrorCardNotRegistered;
        if (port != 0) return ErrorInvalidPort;
        return 0;
    }
}
