/* Stand-in for the virtual smart card reader (a device): a pcscd reader driver (IFD handler).
 * reader.conf's DEVICENAME is "PORT:EVENTPORT:CARDFILE"; the two ports are answered as the vendor
 * attributes 0x7A00C and 0x7A00D (4-byte little-endian), and a card is inserted while CARDFILE exists. */
#include <stdio.h>
#include <string.h>
#include <unistd.h>
#include <PCSC/ifdhandler.h>
#include <PCSC/reader.h>

static unsigned int ports[2];
static char card_file[512];
static const UCHAR atr[] = { 0x3B, 0x00 };

static int card_present(void) { return access(card_file, F_OK) == 0; }

static RESPONSECODE put(PUCHAR value, PDWORD length, const void *data, DWORD size)
{
	if (*length < size) return IFD_ERROR_INSUFFICIENT_BUFFER;
	memcpy(value, data, size);
	*length = size;
	return IFD_SUCCESS;
}

static void put_le(UCHAR out[4], unsigned int v)
{
	for (int i = 0; i < 4; i++) out[i] = (v >> (8 * i)) & 0xFF;
}

RESPONSECODE IFDHCreateChannelByName(DWORD Lun, LPSTR DeviceName)
{
	if (sscanf(DeviceName, "%u:%u:%511s", &ports[0], &ports[1], card_file) != 3) return IFD_COMMUNICATION_ERROR;
	return IFD_SUCCESS;
}

RESPONSECODE IFDHCreateChannel(DWORD Lun, DWORD Channel) { return IFD_COMMUNICATION_ERROR; }
RESPONSECODE IFDHCloseChannel(DWORD Lun) { return IFD_SUCCESS; }

RESPONSECODE IFDHGetCapabilities(DWORD Lun, DWORD Tag, PDWORD Length, PUCHAR Value)
{
	UCHAR le[4];
	switch (Tag)
	{
	case TAG_IFD_ATR:
		return card_present() ? put(Value, Length, atr, sizeof atr) : IFD_ICC_NOT_PRESENT;
	case SCARD_ATTR_VENDOR_NAME:
		return put(Value, Length, "Virtual Smart Card", 18);
	case 0x7A00C:
	case 0x7A00D:
		put_le(le, ports[Tag - 0x7A00C]);
		return put(Value, Length, le, 4);
	}
	return IFD_ERROR_TAG;
}

RESPONSECODE IFDHSetCapabilities(DWORD Lun, DWORD Tag, DWORD Length, PUCHAR Value) { return IFD_ERROR_TAG; }

RESPONSECODE IFDHSetProtocolParameters(DWORD Lun, DWORD Protocol, UCHAR Flags, UCHAR PTS1, UCHAR PTS2, UCHAR PTS3)
{
	return IFD_SUCCESS;
}

RESPONSECODE IFDHPowerICC(DWORD Lun, DWORD Action, PUCHAR Atr, PDWORD AtrLength)
{
	if (!card_present()) return IFD_ERROR_POWER_ACTION;
	if (Action == IFD_POWER_DOWN) { *AtrLength = 0; return IFD_SUCCESS; }
	*AtrLength = MAX_ATR_SIZE;
	return put(Atr, AtrLength, atr, sizeof atr);
}

RESPONSECODE IFDHTransmitToICC(DWORD Lun, SCARD_IO_HEADER SendPci, PUCHAR TxBuffer, DWORD TxLength,
	PUCHAR RxBuffer, PDWORD RxLength, PSCARD_IO_HEADER RecvPci)
{
	return IFD_NOT_SUPPORTED;
}

RESPONSECODE IFDHControl(DWORD Lun, DWORD dwControlCode, PUCHAR TxBuffer, DWORD TxLength,
	PUCHAR RxBuffer, DWORD RxLength, LPDWORD pdwBytesReturned)
{
	return IFD_ERROR_NOT_SUPPORTED;
}

RESPONSECODE IFDHICCPresence(DWORD Lun) { return card_present() ? IFD_ICC_PRESENT : IFD_ICC_NOT_PRESENT; }
