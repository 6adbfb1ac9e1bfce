/* Stand-in for Windows' print spooler winspool.drv (built as libwinspool.drv.so): only
   the three calls that the installer makes, answered from CUPS. A printer handle is the
   CUPS destination of that name. */
#include <cups/cups.h>
#include <string.h>

typedef struct { void *pDatatype, *pDevMode; int DesiredAccess; } PRINTER_DEFAULTS;

/* Windows' DEVMODEA, 156 bytes. */
typedef struct
{
	char dmDeviceName[32];
	short dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
	int dmFields;
	short dmOrientation, dmPaperSize, dmPaperLength, dmPaperWidth, dmScale, dmCopies,
		dmDefaultSource, dmPrintQuality, dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
	char dmFormName[32];
	short dmLogPixels, dmBitsPerPel;
	int dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency, dmICMMethod, dmICMIntent,
		dmMediaType, dmDitherType, dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight;
} DEVMODEA;
_Static_assert(sizeof(DEVMODEA) == 156, "DEVMODEA is 156 bytes");

#define DM_ORIENTATION 0x1
#define DM_COPIES 0x100
#define DM_PRINTQUALITY 0x400
#define DM_COLOR 0x800
#define DM_OUT_BUFFER 2

int OpenPrinter(const char *name, cups_dest_t **handle, PRINTER_DEFAULTS defaults)
{
	*handle = name && *name ? cupsGetNamedDest(CUPS_HTTP_DEFAULT, name, NULL) : NULL;
	return *handle != NULL;
}

long DocumentProperties(void *hWnd, cups_dest_t *dest, const char *name, DEVMODEA *out,
	DEVMODEA *in, int fMode)
{
	static const short dmres[] = { -1, -3, -4 }; /* IPP print-quality draft, normal, high */
	cups_dinfo_t *info;
	ipp_attribute_t *attr;
	int upper, quality;
	if (!(fMode & DM_OUT_BUFFER))
		return sizeof(DEVMODEA);
	if (!out || !(info = cupsCopyDestInfo(CUPS_HTTP_DEFAULT, dest)))
		return -1;
	memset(out, 0, sizeof *out);
	strncpy(out->dmDeviceName, dest->name, sizeof out->dmDeviceName - 1);
	out->dmSize = sizeof *out;
	if ((attr = cupsFindDestSupported(CUPS_HTTP_DEFAULT, dest, info, "copies"))
		&& ippGetRange(attr, 0, &upper) >= 1 && upper > 1)
	{
		out->dmFields |= DM_COPIES;
		out->dmCopies = 1;
	}
	if (cupsFindDestSupported(CUPS_HTTP_DEFAULT, dest, info, "orientation-requested"))
	{
		out->dmFields |= DM_ORIENTATION;
		out->dmOrientation = 1; /* DMORIENT_PORTRAIT */
	}
	if (cupsCheckDestSupported(CUPS_HTTP_DEFAULT, dest, info, "print-color-mode", "color"))
	{
		attr = cupsFindDestDefault(CUPS_HTTP_DEFAULT, dest, info, "print-color-mode");
		out->dmFields |= DM_COLOR;
		out->dmColor = attr && !strcmp(ippGetString(attr, 0, NULL), "color") ? 2 : 1;
	}
	if (cupsFindDestSupported(CUPS_HTTP_DEFAULT, dest, info, "print-quality"))
	{
		attr = cupsFindDestDefault(CUPS_HTTP_DEFAULT, dest, info, "print-quality");
		quality = attr ? ippGetInteger(attr, 0) : 0;
		out->dmFields |= DM_PRINTQUALITY;
		if (quality >= IPP_QUALITY_DRAFT && quality <= IPP_QUALITY_HIGH)
			out->dmPrintQuality = dmres[quality - IPP_QUALITY_DRAFT];
	}
	cupsFreeDestInfo(info);
	return 1; /* IDOK */
}

int ClosePrinter(cups_dest_t *dest)
{
	cupsFreeDests(1, dest);
	return 1;
}
