// STAND-IN: a simulated ADLINK PCI-DASK board, not the maker's driver wrapper.
// Written from UTPCIDask's calls only. One board of each known card type at card
// number 0, one 32-line port each; every DO line is wired back to the DI line of
// the same index, as on a test jig, so inputs follow what was written.
// Returns 0 (or the card handle) when it works, a negative code when it does not.
using System.Collections.Generic;

public class DASK
{
    public const ushort PCI_7432 = 1;

    private const short ErrorInvalidCard = -1;
    private const short ErrorInvalidPort = -2;

    // card handle -> output word of port 0; the board keeps it when the card is released
    private static readonly Dictionary<ushort, uint> m_Outputs = new Dictionary<ushort, uint> { { PCI_7432, 0 } };
    private static readonly HashSet<ushort> m_Registered = new HashSet<ushort>();

    public static short Register_Card(ushort aCardType, ushort aCardNumber)
    {
        lock (m_Outputs)
        {
            if (aCardType != PCI_7432 || aCardNumber != 0 || !m_Registered.Add(aCardType))
            {
                return ErrorInvalidCard;
            }
            return (short)aCardType;
        }
    }

    public static short Release_Card(ushort aCard)
    {
        lock (m_Outputs)
        {
            return m_Registered.Remove(aCard) ? (short)0 : ErrorInvalidCard;
        }
    }

    public static short DO_WritePort(ushort aCard, ushort aPort, uint aValue)
    {
        lock (m_Outputs)
        {
            short aRet = Check(aCard, aPort, 0);
            if (aRet == 0)
            {
                m_Outputs[aCard] = aValue;
            }
            return aRet;
        }
    }

    public static short DO_WriteLine(ushort aCard, ushort aPort, ushort aLine, ushort aValue)
    {
        lock (m_Outputs)
        {
            short aRet = Check(aCard, aPort, aLine);
            if (aRet == 0)
            {
                uint aMask = 1u << aLine;
                m_Outputs[aCard] = aValue != 0 ? m_Outputs[aCard] | aMask : m_Outputs[aCard] & ~aMask;
            }
            return aRet;
        }
    }

    public static short DO_ReadPort(ushort aCard, ushort aPort, out uint aValue)
    {
        lock (m_Outputs)
        {
            short aRet = Check(aCard, aPort, 0);
            aValue = aRet == 0 ? m_Outputs[aCard] : 0;
            return aRet;
        }
    }

    public static short DO_ReadLine(ushort aCard, ushort aPort, ushort aLine, out ushort aValue)
    {
        lock (m_Outputs)
        {
            short aRet = Check(aCard, aPort, aLine);
            aValue = (ushort)(aRet == 0 ? (m_Outputs[aCard] >> aLine) & 1 : 0);
            return aRet;
        }
    }

    // the DI lines read the DO lines of the same card (test jig wiring)
    public static short DI_ReadPort(ushort aCard, ushort aPort, out uint aValue)
    {
        return DO_ReadPort(aCard, aPort, out aValue);
    }

    public static short DI_ReadLine(ushort aCard, ushort aPort, ushort aLine, out ushort aValue)
    {
        return DO_ReadLine(aCard, aPort, aLine, out aValue);
    }

    private static short Check(ushort aCard, ushort aPort, ushort aLine)
    {
        if (!m_Registered.Contains(aCard))
        {
            return ErrorInvalidCard;
        }
        return aPort == 0 && aLine < 32 ? (short)0 : ErrorInvalidPort;
    }
}
