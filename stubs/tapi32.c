/* Stand-in for Windows' TAPI (Tapi32.dll) and kernel32, so that ModemComms runs off Windows.
 * It is not a TAPI: it plays modem lines and the exchange between them, exporting only the
 * functions that ModemComms calls, with the structure layouts of the Windows SDK's tapi.h
 * (TAPI 2.0) and strings in UTF-16LE. Its lines, dialling locations and calling cards come
 * from the text file that the environment variable TAPI32_CONFIG names (see tapi32.conf).
 * Build: gcc -shared -fPIC -o libtapi32.so tapi32.c -lpthread */
#include <fcntl.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

typedef uint32_t DWORD;
typedef int32_t LONG;
typedef uintptr_t DWORD_PTR;
typedef void *HANDLE;
typedef void (*LINECALLBACK)(DWORD hDevice, DWORD dwMessage, DWORD_PTR dwInstance,
	DWORD_PTR dwParam1, DWORD_PTR dwParam2, DWORD_PTR dwParam3);

#define LINEERR_BADDEVICEID            0x80000002
#define LINEERR_CALLUNAVAIL            0x80000005
#define LINEERR_INCOMPATIBLEAPIVERSION 0x8000000C
#define LINEERR_INVALADDRESS           0x80000010
#define LINEERR_INVALADDRESSID         0x80000011
#define LINEERR_INVALAPPHANDLE         0x80000014
#define LINEERR_INVALCALLHANDLE        0x80000018
#define LINEERR_INVALCALLPRIVILEGE     0x8000001A
#define LINEERR_INVALCALLSELECT        0x8000001B
#define LINEERR_INVALCALLSTATE         0x8000001C
#define LINEERR_INVALDEVICECLASS       0x80000023
#define LINEERR_INVALLINEHANDLE        0x8000002B
#define LINEERR_RESOURCEUNAVAIL        0x8000004B
#define LINEERR_STRUCTURETOOSMALL      0x8000004D

#define LINE_CALLSTATE 2
#define LINE_REPLY 12
#define LINE_APPNEWCALL 23
#define LINECALLSTATE_IDLE 0x1
#define LINECALLSTATE_OFFERING 0x2
#define LINECALLSTATE_ACCEPTED 0x4
#define LINECALLSTATE_DIALTONE 0x8
#define LINECALLSTATE_DIALING 0x10
#define LINECALLSTATE_RINGBACK 0x20
#define LINECALLSTATE_CONNECTED 0x100
#define LINECALLSTATE_PROCEEDING 0x200
#define LINECALLSTATE_DISCONNECTED 0x4000
#define CALLSTATES 0x433F /* the states above */
#define LINEDISCONNECTMODE_NORMAL 0x1
#define LINEDISCONNECTMODE_BUSY 0x20
#define LINEDISCONNECTMODE_NOANSWER 0x40
#define LINEDISCONNECTMODE_BADADDRESS 0x80
#define LINECALLPRIVILEGE_OWNER 0x4
#define LINECALLORIGIN_OUTBOUND 0x1
#define LINECALLORIGIN_INBOUND 0x80
#define LINECALLPARTYID_ADDRESS 0x8
#define LINECALLSELECT_CALL 0x4
#define STRINGFORMAT_UNICODE 3
#define STRINGFORMAT_BINARY 4
#define TAPI_LOWEST 0x00010004
#define TAPI_HIGHEST 0x00020002

typedef struct { DWORD dwDialPause, dwDialSpeed, dwDigitDuration, dwWaitForDialtone; } LINEDIALPARAMS;
typedef struct { DWORD dwExtensionID0, dwExtensionID1, dwExtensionID2, dwExtensionID3; } LINEEXTENSIONID;
typedef struct { DWORD dwTotalSize, dwNeededSize, dwUsedSize, dwOptions; HANDLE hEvent; DWORD dwCompletionKey; } LINEINITIALIZEEXPARAMS;
typedef struct { DWORD dwTotalSize, dwNeededSize, dwUsedSize, dwStringFormat, dwStringSize, dwStringOffset; } VARSTRING;
typedef struct {
	DWORD dwTotalSize, dwNeededSize, dwUsedSize, dwNumLocations, dwLocationListSize, dwLocationListOffset,
		dwCurrentLocationID, dwNumCards, dwCardListSize, dwCardListOffset, dwCurrentPreferredCardID;
} LINETRANSLATECAPS;
typedef struct {
	DWORD dwPermanentLocationID, dwLocationNameSize, dwLocationNameOffset, dwCountryCode, dwCityCodeSize,
		dwCityCodeOffset, dwPreferredCardID, dwLocalAccessCodeSize, dwLocalAccessCodeOffset,
		dwLongDistanceAccessCodeSize, dwLongDistanceAccessCodeOffset, dwTollPrefixListSize,
		dwTollPrefixListOffset, dwCountryID, dwOptions, dwCancelCallWaitingSize, dwCancelCallWaitingOffset;
} LINELOCATIONENTRY;
typedef struct {
	DWORD dwPermanentCardID, dwCardNameSize, dwCardNameOffset, dwCardNumberDigits, dwSameAreaRuleSize,
		dwSameAreaRuleOffset, dwLongDistanceRuleSize, dwLongDistanceRuleOffset, dwInternationalRuleSize,
		dwInternationalRuleOffset, dwOptions;
} LINECARDENTRY;
typedef struct {
	DWORD dwTotalSize, dwNeededSize, dwUsedSize, dwProviderInfoSize, dwProviderInfoOffset, dwSwitchInfoSize,
		dwSwitchInfoOffset, dwPermanentLineID, dwLineNameSize, dwLineNameOffset, dwStringFormat, dwAddressModes,
		dwNumAddresses, dwBearerModes, dwMaxRate, dwMediaModes, dwGenerateToneModes, dwGenerateToneMaxNumFreq,
		dwGenerateDigitModes, dwMonitorToneMaxNumFreq, dwMonitorToneMaxNumEntries, dwMonitorDigitModes,
		dwGatherDigitsMinTimeout, dwGatherDigitsMaxTimeout, dwMedCtlDigitMaxListSize, dwMedCtlMediaMaxListSize,
		dwMedCtlToneMaxListSize, dwMedCtlCallStateMaxListSize, dwDevCapFlags, dwMaxNumActiveCalls, dwAnswerMode,
		dwRingModes, dwLineStates, dwUUIAcceptSize, dwUUIAnswerSize, dwUUIMakeCallSize, dwUUIDropSize,
		dwUUISendUserUserInfoSize, dwUUICallInfoSize;
	LINEDIALPARAMS MinDialParams, MaxDialParams, DefaultDialParams;
	DWORD dwNumTerminals, dwTerminalCapsSize, dwTerminalCapsOffset, dwTerminalTextEntrySize, dwTerminalTextSize,
		dwTerminalTextOffset, dwDevSpecificSize, dwDevSpecificOffset, dwLineFeatures, dwSettableDevStatus,
		dwDeviceClassesSize, dwDeviceClassesOffset;
} LINEDEVCAPS;
typedef struct {
	DWORD dwTotalSize, dwNeededSize, dwUsedSize, dwLineDeviceID, dwAddressSize, dwAddressOffset, dwDevSpecificSize,
		dwDevSpecificOffset, dwAddressSharing, dwAddressStates, dwCallInfoStates, dwCallerIDFlags, dwCalledIDFlags,
		dwConnectedIDFlags, dwRedirectionIDFlags, dwRedirectingIDFlags, dwCallStates, dwDialToneModes, dwBusyModes,
		dwSpecialInfo, dwDisconnectModes, dwMaxNumActiveCalls, dwMaxNumOnHoldCalls, dwMaxNumOnHoldPendingCalls,
		dwMaxNumConference, dwMaxNumTransConf, dwAddrCapFlags, dwCallFeatures, dwRemoveFromConfCaps,
		dwRemoveFromConfState, dwTransferModes, dwParkModes, dwForwardModes, dwMaxForwardEntries,
		dwMaxSpecificEntries, dwMinFwdNumRings, dwMaxFwdNumRings, dwMaxCallCompletions, dwCallCompletionConds,
		dwCallCompletionModes, dwNumCompletionMessages, dwCompletionMsgTextEntrySize, dwCompletionMsgTextSize,
		dwCompletionMsgTextOffset, dwAddressFeatures, dwPredictiveAutoTransferStates, dwNumCallTreatments,
		dwCallTreatmentListSize, dwCallTreatmentListOffset, dwDeviceClassesSize, dwDeviceClassesOffset,
		dwMaxCallDataSize, dwCallFeatures2, dwMaxNoAnswerTimeout, dwConnectedModes, dwOfferingModes,
		dwAvailableMediaModes;
} LINEADDRESSCAPS;
typedef struct {
	DWORD dwTotalSize, dwNeededSize, dwUsedSize;
	HANDLE hLine;
	DWORD dwLineDeviceID, dwAddressID, dwBearerMode, dwRate, dwMediaMode, dwAppSpecific, dwCallID, dwRelatedCallID,
		dwCallParamFlags, dwCallStates, dwMonitorDigitModes, dwMonitorMediaModes;
	LINEDIALPARAMS DialParams;
	DWORD dwOrigin, dwReason, dwCompletionID, dwNumOwners, dwNumMonitors, dwCountryCode, dwTrunk, dwCallerIDFlags,
		dwCallerIDSize, dwCallerIDOffset, dwCallerIDNameSize, dwCallerIDNameOffset, dwCalledIDFlags,
		dwCalledIDSize, dwCalledIDOffset, dwCalledIDNameSize, dwCalledIDNameOffset, dwConnectedIDFlags,
		dwConnectedIDSize, dwConnectedIDOffset, dwConnectedIDNameSize, dwConnectedIDNameOffset,
		dwRedirectionIDFlags, dwRedirectionIDSize, dwRedirectionIDOffset, dwRedirectionIDNameSize,
		dwRedirectionIDNameOffset, dwRedirectingIDFlags, dwRedirectingIDSize, dwRedirectingIDOffset,
		dwRedirectingIDNameSize, dwRedirectingIDNameOffset, dwAppNameSize, dwAppNameOffset,
		dwDisplayableAddressSize, dwDisplayableAddressOffset, dwCalledPartySize, dwCalledPartyOffset,
		dwCommentSize, dwCommentOffset, dwDisplaySize, dwDisplayOffset, dwUserUserInfoSize, dwUserUserInfoOffset,
		dwHighLevelCompSize, dwHighLevelCompOffset, dwLowLevelCompSize, dwLowLevelCompOffset,
		dwChargingInfoSize, dwChargingInfoOffset, dwTerminalModesSize, dwTerminalModesOffset,
		dwDevSpecificSize, dwDevSpecificOffset, dwCallTreatment, dwCallDataSize, dwCallDataOffset,
		dwSendingFlowspecSize, dwSendingFlowspecOffset, dwReceivingFlowspecSize, dwReceivingFlowspecOffset;
} LINECALLINFO;

#define TEXT 64
#define MAXLINES 16
#define MAXCALLS 32
#define QUEUE 256
#define HLINE(index) ((DWORD)(0x100 + (index)))
#define HCALL(call) ((DWORD)(0x10000 + (call)->id))

struct line { char name[TEXT], provider[TEXT], switchinfo[TEXT], number[TEXT]; DWORD media, version, privileges; DWORD_PTR instance; };
struct location { DWORD id, country, card; char name[TEXT], city[TEXT]; };
struct card { DWORD id; char name[TEXT]; };
/* ended: the call goes on to IDLE at most; peer: the handle of the call at the other end */
struct call { int used, line, ended; DWORD id, state, origin, peer; char caller[TEXT], called[TEXT]; };
struct event { DWORD app, message, device; DWORD_PTR param1, param2, param3; };

static pthread_mutex_t mutex = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t posted = PTHREAD_COND_INITIALIZER;
static struct line lines[MAXLINES];
static struct location locations[MAXLINES];
static struct card cards[MAXLINES];
static int nlines, nlocations, ncards, loaded, delivering;
static DWORD current_location, app, apps, requests, callids;
static LINECALLBACK callback;
static struct call calls[MAXCALLS];
static struct event queue[QUEUE];
static unsigned qhead, qtail;
static char opened[4096]; /* the descriptors that CreateFile and lineGetID handed out */

static void copy(char *to, const char *from) { snprintf(to, TEXT, "%s", from ? from : ""); }

/* Reads the config: "line|name|provider|switch info|number[|media modes hex[|highest API version hex]]",
 * "location|ID|name|country code|city code[|preferred card ID]", "card|ID|name", "current|location ID" */
static void load(void)
{
	const char *path = getenv("TAPI32_CONFIG");
	FILE *file = path ? fopen(path, "r") : NULL;
	char text[512];
	nlines = nlocations = ncards = 0;
	current_location = 0;
	loaded = 1;
	while (file && fgets(text, sizeof text, file)) {
		char *rest = text, *field[8] = { 0 };
		int n = 0;
		text[strcspn(text, "\r\n")] = 0;
		while (n < 8 && (field[n] = strsep(&rest, "|")))
			n++;
		if (!strcmp(field[0], "line") && n >= 5 && nlines < MAXLINES) {
			struct line *l = &lines[nlines++];
			memset(l, 0, sizeof *l);
			copy(l->name, field[1]);
			copy(l->provider, field[2]);
			copy(l->switchinfo, field[3]);
			copy(l->number, field[4]);
			l->media = n > 5 ? strtoul(field[5], NULL, 16) : 0x14;
			l->version = n > 6 ? strtoul(field[6], NULL, 16) : TAPI_HIGHEST;
		} else if (!strcmp(field[0], "location") && n >= 5 && nlocations < MAXLINES) {
			struct location *l = &locations[nlocations++];
			l->id = strtoul(field[1], NULL, 10);
			copy(l->name, field[2]);
			l->country = strtoul(field[3], NULL, 10);
			copy(l->city, field[4]);
			l->card = n > 5 ? strtoul(field[5], NULL, 10) : 0;
		} else if (!strcmp(field[0], "card") && n >= 3 && ncards < MAXLINES) {
			cards[ncards].id = strtoul(field[1], NULL, 10);
			copy(cards[ncards++].name, field[2]);
		} else if (!strcmp(field[0], "current") && n >= 2) {
			current_location = strtoul(field[1], NULL, 10);
		}
	}
	if (!current_location && nlocations)
		current_location = locations[0].id;
	if (file)
		fclose(file);
}

/* Variable-size structures are built whole in out, then copied as far as the caller's dwTotalSize allows */
static unsigned char out[32768] __attribute__((aligned(8)));
static DWORD *const head = (DWORD *)out;

static void *begin(DWORD fixed)
{
	memset(out, 0, fixed);
	head[1] = head[2] = fixed;
	return out;
}

static DWORD grow(DWORD size)
{
	DWORD offset = head[1];
	memset(out + offset, 0, size);
	head[1] = head[2] = offset + size;
	return offset;
}

/* Appends a UTF-8 string as UTF-16LE with its terminating null; an empty one is left out */
static void text(DWORD *size, DWORD *offset, const char *s)
{
	const unsigned char *p = (const unsigned char *)s;
	uint16_t wide[TEXT + 1];
	int n = 0;
	if (!*p)
		return;
	while (*p && n < TEXT) {
		unsigned c = *p++;
		if (c >= 0xE0 && p[0] && p[1]) {
			c = (c & 0x0F) << 12 | (p[0] & 0x3F) << 6 | (p[1] & 0x3F);
			p += 2;
		} else if (c >= 0xC0 && p[0]) {
			c = (c & 0x1F) << 6 | (*p++ & 0x3F);
		}
		wide[n++] = c;
	}
	wide[n++] = 0;
	*size = n * 2;
	*offset = grow(*size);
	memcpy(out + *offset, wide, *size);
}

static LONG finish(void *to, DWORD fixed)
{
	DWORD *d = to;
	if (d[0] < fixed)
		return LINEERR_STRUCTURETOOSMALL;
	if (head[1] <= d[0]) {
		memcpy(d + 1, out + 4, head[1] - 4);
	} else {
		memset(d + 1, 0, fixed - 4);
		d[1] = head[1];
		d[2] = fixed;
	}
	return 0;
}

static LONG device(HANDLE hLineApp, DWORD dwDeviceID)
{
	if (!app || (DWORD_PTR)hLineApp != app)
		return LINEERR_INVALAPPHANDLE;
	return dwDeviceID < (DWORD)nlines ? 0 : LINEERR_BADDEVICEID;
}

static int supports(DWORD dwDeviceID, DWORD dwAPIVersion)
{
	return dwAPIVersion >= TAPI_LOWEST && dwAPIVersion <= lines[dwDeviceID].version;
}

/* A device of the application, used at an API version that it supports */
static LONG device_at(HANDLE hLineApp, DWORD dwDeviceID, DWORD dwAPIVersion)
{
	LONG result = device(hLineApp, dwDeviceID);
	return !result && !supports(dwDeviceID, dwAPIVersion) ? LINEERR_INCOMPATIBLEAPIVERSION : result;
}

static int line_index(HANDLE hLine)
{
	DWORD_PTR index = (DWORD_PTR)hLine - HLINE(0);
	return index < (DWORD_PTR)nlines && lines[index].privileges ? (int)index : -1;
}

static struct call *find_call(DWORD_PTR hCall)
{
	for (int i = 0; i < MAXCALLS; i++)
		if (calls[i].used && HCALL(&calls[i]) == hCall)
			return &calls[i];
	return NULL;
}

static struct call *new_call(int line, DWORD origin, const char *caller, const char *called)
{
	for (int i = 0; i < MAXCALLS; i++) {
		struct call *c = &calls[i];
		if (!c->used) {
			memset(c, 0, sizeof *c);
			c->used = 1;
			c->line = line;
			c->id = ++callids;
			c->origin = origin;
			copy(c->caller, caller);
			copy(c->called, called);
			return c;
		}
	}
	return NULL;
}

/* A line is busy while a call on it has not ended */
static int busy(int line)
{
	for (int i = 0; i < MAXCALLS; i++)
		if (calls[i].used && calls[i].line == line && !calls[i].ended)
			return 1;
	return 0;
}

static void *deliver(void *unused);
HANDLE CreateFileW(const char *lpFileName, DWORD dwDesiredAccess, DWORD dwShareMode, void *lpSecurityAttributes,
	DWORD dwCreationDisposition, DWORD dwFlagsAndAttributes, HANDLE hTemplateFile);

static void post(DWORD message, DWORD device, DWORD_PTR param1, DWORD_PTR param2, DWORD_PTR param3)
{
	if (qtail - qhead < QUEUE) {
		struct event e = { app, message, device, param1, param2, param3 };
		queue[qtail++ % QUEUE] = e;
		pthread_cond_signal(&posted);
	}
	if (!delivering) {
		pthread_t thread;
		delivering = pthread_create(&thread, NULL, deliver, NULL) == 0;
		if (delivering)
			pthread_detach(thread);
	}
}

static void post_state(struct call *c, DWORD state, DWORD mode)
{
	post(LINE_CALLSTATE, HCALL(c), state, mode, 0);
	if (state == LINECALLSTATE_DISCONNECTED || state == LINECALLSTATE_IDLE)
		c->ended = 1;
}

/* Hands back a request ID; its LINE_REPLY carries the request's result */
static LONG reply(LONG result)
{
	post(LINE_REPLY, 0, ++requests, result, 0);
	return requests;
}

/* Delivers the posted messages from its own thread, a short pause before each, as TAPI delivers
 * them later than the call that caused them; the lock is not held while the application runs.
 * The thread ends when nothing has been posted for a while, so that the runtime that it called
 * into does not wait for it at exit. */
static void *deliver(void *unused)
{
	for (;;) {
		struct timespec until;
		pthread_mutex_lock(&mutex);
		clock_gettime(CLOCK_REALTIME, &until);
		until.tv_sec += 1;
		while (qhead == qtail && pthread_cond_timedwait(&posted, &mutex, &until) == 0)
			;
		if (qhead == qtail) {
			delivering = 0;
			pthread_mutex_unlock(&mutex);
			return unused;
		}
		struct event e = queue[qhead++ % QUEUE];
		pthread_mutex_unlock(&mutex);
		usleep(50000);
		pthread_mutex_lock(&mutex);
		LINECALLBACK to = e.app == app ? callback : NULL;
		DWORD_PTR instance = 0;
		struct call *c = find_call(e.message == LINE_APPNEWCALL ? e.param2 : e.device);
		if (e.message != LINE_REPLY) {
			if (c) {
				instance = lines[c->line].instance;
				if (e.message == LINE_CALLSTATE)
					c->state = e.param1;
			} else {
				to = NULL;
			}
		}
		pthread_mutex_unlock(&mutex);
		if (to)
			to(e.device, e.message, instance, e.param1, e.param2, e.param3);
	}
	return unused;
}

static void shutdown_app(void)
{
	app = 0;
	callback = NULL;
	qhead = qtail;
	memset(calls, 0, sizeof calls);
	for (int i = 0; i < nlines; i++)
		lines[i].privileges = 0;
}

LONG lineInitializeExW(HANDLE *lphLineApp, HANDLE hInstance, LINECALLBACK lpfnCallback, const char *lpszFriendlyAppName,
	DWORD *lpdwNumDevs, DWORD *lpdwAPIVersion, LINEINITIALIZEEXPARAMS *lpLineInitializeExParams)
{
	pthread_mutex_lock(&mutex);
	shutdown_app();
	load();
	app = ++apps;
	callback = lpfnCallback;
	*lphLineApp = (HANDLE)(DWORD_PTR)app;
	*lpdwNumDevs = nlines;
	*lpdwAPIVersion = TAPI_HIGHEST;
	pthread_mutex_unlock(&mutex);
	return 0;
}

LONG lineShutdown(HANDLE hLineApp)
{
	pthread_mutex_lock(&mutex);
	LONG result = app && (DWORD_PTR)hLineApp == app ? 0 : LINEERR_INVALAPPHANDLE;
	if (!result)
		shutdown_app();
	pthread_mutex_unlock(&mutex);
	return result;
}

LONG lineNegotiateAPIVersion(HANDLE hLineApp, DWORD dwDeviceID, DWORD dwAPILowVersion, DWORD dwAPIHighVersion,
	DWORD *lpdwAPIVersion, LINEEXTENSIONID *lpExtensionID)
{
	pthread_mutex_lock(&mutex);
	LONG result = device(hLineApp, dwDeviceID);
	if (!result) {
		DWORD version = dwAPIHighVersion < lines[dwDeviceID].version ? dwAPIHighVersion : lines[dwDeviceID].version;
		if (version < dwAPILowVersion || !supports(dwDeviceID, version)) {
			result = LINEERR_INCOMPATIBLEAPIVERSION;
		} else {
			*lpdwAPIVersion = version;
			memset(lpExtensionID, 0, sizeof *lpExtensionID);
		}
	}
	pthread_mutex_unlock(&mutex);
	return result;
}

LONG lineGetDevCapsW(HANDLE hLineApp, DWORD dwDeviceID, DWORD dwAPIVersion, DWORD dwExtVersion, LINEDEVCAPS *lpLineDevCaps)
{
	pthread_mutex_lock(&mutex);
	LONG result = device_at(hLineApp, dwDeviceID, dwAPIVersion);
	if (!result) {
		struct line *l = &lines[dwDeviceID];
		LINEDEVCAPS *caps = begin(sizeof *caps);
		text(&caps->dwProviderInfoSize, &caps->dwProviderInfoOffset, l->provider);
		text(&caps->dwSwitchInfoSize, &caps->dwSwitchInfoOffset, l->switchinfo);
		text(&caps->dwLineNameSize, &caps->dwLineNameOffset, l->name);
		caps->dwPermanentLineID = dwDeviceID + 1;
		caps->dwStringFormat = STRINGFORMAT_UNICODE;
		caps->dwAddressModes = 0x1;   /* LINEADDRESSMODE_ADDRESSID */
		caps->dwNumAddresses = 1;
		caps->dwBearerModes = 0x1;    /* LINEBEARERMODE_VOICE */
		caps->dwMaxRate = 57600;
		caps->dwMediaModes = l->media;
		caps->dwDevCapFlags = 0x20;   /* LINEDEVCAPFLAGS_CLOSEDROP */
		caps->dwMaxNumActiveCalls = 1;
		caps->dwAnswerMode = 0x1;     /* LINEANSWERMODE_NONE */
		caps->dwLineFeatures = 0x8;   /* LINEFEATURE_MAKECALL */
		result = finish(lpLineDevCaps, sizeof *caps);
	}
	pthread_mutex_unlock(&mutex);
	return result;
}

LONG lineGetAddressCapsW(HANDLE hLineApp, DWORD dwDeviceID, DWORD dwAddressID, DWORD dwAPIVersion, DWORD dwExtVersion,
	LINEADDRESSCAPS *lpAddressCaps)
{
	pthread_mutex_lock(&mutex);
	LONG result = device_at(hLineApp, dwDeviceID, dwAPIVersion);
	if (!result && dwAddressID != 0)
		result = LINEERR_INVALADDRESSID;
	if (!result) {
		LINEADDRESSCAPS *caps = begin(sizeof *caps);
		text(&caps->dwAddressSize, &caps->dwAddressOffset, lines[dwDeviceID].number);
		caps->dwLineDeviceID = dwDeviceID;
		caps->dwAddressSharing = 0x1;     /* LINEADDRESSSHARING_PRIVATE */
		caps->dwCallInfoStates = 0x18100; /* ORIGIN, CALLERID, CALLEDID */
		caps->dwCallerIDFlags = caps->dwCalledIDFlags = LINECALLPARTYID_ADDRESS;
		caps->dwCallStates = CALLSTATES;
		caps->dwDisconnectModes = LINEDISCONNECTMODE_NORMAL | LINEDISCONNECTMODE_BUSY | LINEDISCONNECTMODE_NOANSWER
			| LINEDISCONNECTMODE_BADADDRESS;
		caps->dwMaxNumActiveCalls = 1;
		result = finish(lpAddressCaps, sizeof *caps);
	}
	pthread_mutex_unlock(&mutex);
	return result;
}

/* May be called before lineInitializeEx, with a null hLineApp */
LONG lineGetTranslateCapsW(HANDLE hLineApp, DWORD dwAPIVersion, LINETRANSLATECAPS *lpTranslateCaps)
{
	pthread_mutex_lock(&mutex);
	LONG result = hLineApp && (DWORD_PTR)hLineApp != app ? LINEERR_INVALAPPHANDLE : 0;
	if (!loaded)
		load();
	if (!result) {
		LINETRANSLATECAPS *caps = begin(sizeof *caps);
		caps->dwNumLocations = nlocations;
		caps->dwLocationListSize = nlocations * sizeof(LINELOCATIONENTRY);
		caps->dwLocationListOffset = grow(caps->dwLocationListSize);
		caps->dwNumCards = ncards;
		caps->dwCardListSize = ncards * sizeof(LINECARDENTRY);
		caps->dwCardListOffset = grow(caps->dwCardListSize);
		caps->dwCurrentLocationID = current_location;
		for (int i = 0; i < nlocations; i++) {
			LINELOCATIONENTRY *entry = (LINELOCATIONENTRY *)(out + caps->dwLocationListOffset) + i;
			entry->dwPermanentLocationID = locations[i].id;
			entry->dwCountryCode = entry->dwCountryID = locations[i].country;
			entry->dwPreferredCardID = locations[i].card;
			text(&entry->dwLocationNameSize, &entry->dwLocationNameOffset, locations[i].name);
			text(&entry->dwCityCodeSize, &entry->dwCityCodeOffset, locations[i].city);
			if (locations[i].id == current_location)
				caps->dwCurrentPreferredCardID = locations[i].card;
		}
		for (int i = 0; i < ncards; i++) {
			LINECARDENTRY *entry = (LINECARDENTRY *)(out + caps->dwCardListOffset) + i;
			entry->dwPermanentCardID = cards[i].id;
			text(&entry->dwCardNameSize, &entry->dwCardNameOffset, cards[i].name);
		}
		result = finish(lpTranslateCaps, sizeof *caps);
	}
	pthread_mutex_unlock(&mutex);
	return result;
}

/* The dialogs show nothing */
LONG lineConfigDialogW(DWORD dwDeviceID, HANDLE hwndOwner, const char *lpszDeviceClass)
{
	pthread_mutex_lock(&mutex);
	if (!loaded)
		load();
	LONG result = dwDeviceID < (DWORD)nlines ? 0 : LINEERR_BADDEVICEID;
	pthread_mutex_unlock(&mutex);
	return result;
}

LONG lineTranslateDialogW(HANDLE hLineApp, DWORD dwDeviceID, DWORD dwAPIVersion, HANDLE hwndOwner, const char *lpszAddressIn)
{
	pthread_mutex_lock(&mutex);
	LONG result = device(hLineApp, dwDeviceID);
	pthread_mutex_unlock(&mutex);
	return result;
}

LONG lineOpenW(HANDLE hLineApp, DWORD dwDeviceID, HANDLE *lphLine, DWORD dwAPIVersion, DWORD dwExtVersion,
	DWORD_PTR dwCallbackInstance, DWORD dwPrivileges, DWORD dwMediaModes, void *lpCallParams)
{
	pthread_mutex_lock(&mutex);
	LONG result = device_at(hLineApp, dwDeviceID, dwAPIVersion);
	if (!result && (!dwPrivileges || dwPrivileges & ~0x7u))
		result = LINEERR_INVALCALLPRIVILEGE;
	if (!result) {
		lines[dwDeviceID].privileges = dwPrivileges;
		lines[dwDeviceID].instance = dwCallbackInstance;
		*lphLine = (HANDLE)(DWORD_PTR)HLINE(dwDeviceID);
	}
	pthread_mutex_unlock(&mutex);
	return result;
}

LONG lineClose(HANDLE hLine)
{
	pthread_mutex_lock(&mutex);
	int index = line_index(hLine);
	if (index >= 0)
		lines[index].privileges = 0;
	pthread_mutex_unlock(&mutex);
	return index >= 0 ? 0 : LINEERR_INVALLINEHANDLE;
}

/* The exchange: the number of a line held open as owner is offered there; one of a line that
 * is not open rings unanswered; one of a line in a call is busy; any other is a bad address.
 * A line in a call makes no second one: the request's reply carries LINEERR_CALLUNAVAIL */
LONG lineMakeCallW(HANDLE hLine, HANDLE *lphCall, const char *lpszDestAddress, DWORD dwCountryCode, void *lpCallParams)
{
	pthread_mutex_lock(&mutex);
	int index = line_index(hLine), to = -1;
	struct call *c = NULL, *far = NULL;
	LONG result = index < 0 ? LINEERR_INVALLINEHANDLE : !lpszDestAddress || !*lpszDestAddress ? LINEERR_INVALADDRESS : 0;
	if (!result && busy(index))
		result = reply(LINEERR_CALLUNAVAIL);
	else if (!result && !(c = new_call(index, LINECALLORIGIN_OUTBOUND, lines[index].number, lpszDestAddress)))
		result = LINEERR_RESOURCEUNAVAIL;
	if (c) {
		*lphCall = (HANDLE)(DWORD_PTR)HCALL(c);
		result = reply(0);
		post_state(c, LINECALLSTATE_DIALTONE, 0);
		post_state(c, LINECALLSTATE_DIALING, 0);
		post_state(c, LINECALLSTATE_PROCEEDING, 0);
		for (int i = 0; i < nlines && to < 0; i++)
			if (!strcmp(lines[i].number, lpszDestAddress))
				to = i;
		if (to < 0) {
			post_state(c, LINECALLSTATE_DISCONNECTED, LINEDISCONNECTMODE_BADADDRESS);
		} else if (busy(to)) {
			post_state(c, LINECALLSTATE_DISCONNECTED, LINEDISCONNECTMODE_BUSY);
		} else {
			post_state(c, LINECALLSTATE_RINGBACK, 0);
			if (lines[to].privileges & LINECALLPRIVILEGE_OWNER)
				far = new_call(to, LINECALLORIGIN_INBOUND, lines[index].number, lpszDestAddress);
			if (far) {
				c->peer = HCALL(far);
				far->peer = HCALL(c);
				post(LINE_APPNEWCALL, HLINE(to), 0, HCALL(far), LINECALLPRIVILEGE_OWNER);
				post_state(far, LINECALLSTATE_OFFERING, 0);
			} else {
				post_state(c, LINECALLSTATE_DISCONNECTED, LINEDISCONNECTMODE_NOANSWER);
			}
		}
	}
	pthread_mutex_unlock(&mutex);
	return result;
}

LONG lineAnswer(HANDLE hCall, const void *lpsUserUserInfo, DWORD dwSize)
{
	pthread_mutex_lock(&mutex);
	struct call *c = find_call((DWORD_PTR)hCall), *far;
	LONG result = !c ? LINEERR_INVALCALLHANDLE : c->state != LINECALLSTATE_OFFERING || c->ended ? LINEERR_INVALCALLSTATE : 0;
	if (!result) {
		result = reply(0);
		post_state(c, LINECALLSTATE_ACCEPTED, 0);
		post_state(c, LINECALLSTATE_CONNECTED, 0);
		if ((far = find_call(c->peer)) && !far->ended)
			post_state(far, LINECALLSTATE_CONNECTED, 0);
	}
	pthread_mutex_unlock(&mutex);
	return result;
}

/* The dropped call goes IDLE; the far end hears DISCONNECTED */
LONG lineDrop(HANDLE hCall, const char *lpsUserUserInfo, DWORD dwSize)
{
	pthread_mutex_lock(&mutex);
	struct call *c = find_call((DWORD_PTR)hCall), *far;
	LONG result = c ? reply(0) : LINEERR_INVALCALLHANDLE;
	if (c) {
		post_state(c, LINECALLSTATE_IDLE, 0);
		if ((far = find_call(c->peer)) && !far->ended)
			post_state(far, LINECALLSTATE_DISCONNECTED, LINEDISCONNECTMODE_NORMAL);
	}
	pthread_mutex_unlock(&mutex);
	return result;
}

LONG lineDeallocateCall(HANDLE hCall)
{
	pthread_mutex_lock(&mutex);
	struct call *c = find_call((DWORD_PTR)hCall);
	if (c)
		c->used = 0;
	pthread_mutex_unlock(&mutex);
	return c ? 0 : LINEERR_INVALCALLHANDLE;
}

LONG lineGetCallInfoW(HANDLE hCall, LINECALLINFO *lpCallInfo)
{
	pthread_mutex_lock(&mutex);
	struct call *c = find_call((DWORD_PTR)hCall);
	LONG result = c ? 0 : LINEERR_INVALCALLHANDLE;
	if (c) {
		LINECALLINFO *info = begin(sizeof *info);
		struct call *far = find_call(c->peer);
		info->hLine = (HANDLE)(DWORD_PTR)HLINE(c->line);
		info->dwLineDeviceID = c->line;
		info->dwBearerMode = 0x1;   /* LINEBEARERMODE_VOICE */
		info->dwRate = 57600;
		info->dwMediaMode = 0x10;   /* LINEMEDIAMODE_DATAMODEM */
		info->dwCallID = c->id;
		info->dwRelatedCallID = far ? far->id : 0;
		info->dwCallStates = CALLSTATES;
		info->dwOrigin = c->origin;
		info->dwReason = 0x1;       /* LINECALLREASON_DIRECT */
		info->dwNumOwners = 1;
		info->dwCallerIDFlags = info->dwCalledIDFlags = LINECALLPARTYID_ADDRESS;
		text(&info->dwCallerIDSize, &info->dwCallerIDOffset, c->caller);
		text(&info->dwCalledIDSize, &info->dwCalledIDOffset, c->called);
		result = finish(lpCallInfo, sizeof *info);
	}
	pthread_mutex_unlock(&mutex);
	return result;
}

/* "comm/datamodem" of a call: the modem's comm handle (4 bytes), then its name in ANSI */
LONG lineGetID(HANDLE hLine, DWORD dwAddressID, HANDLE hCall, DWORD dwSelect, VARSTRING *lpDeviceID, const char *lpszDeviceClass)
{
	pthread_mutex_lock(&mutex);
	struct call *c = find_call((DWORD_PTR)hCall);
	LONG result = dwSelect != LINECALLSELECT_CALL ? LINEERR_INVALCALLSELECT : !c ? LINEERR_INVALCALLHANDLE
		: strcmp(lpszDeviceClass, "comm/datamodem") ? LINEERR_INVALDEVICECLASS
		: lpDeviceID->dwTotalSize < sizeof *lpDeviceID ? LINEERR_STRUCTURETOOSMALL : 0;
	if (!result) {
		const char *name = lines[c->line].name;
		DWORD size = 4 + strlen(name) + 1;
		lpDeviceID->dwNeededSize = sizeof *lpDeviceID + size;
		lpDeviceID->dwUsedSize = sizeof *lpDeviceID;
		lpDeviceID->dwStringFormat = STRINGFORMAT_BINARY;
		lpDeviceID->dwStringSize = lpDeviceID->dwStringOffset = 0;
		if (lpDeviceID->dwNeededSize <= lpDeviceID->dwTotalSize) {
			/* GENERIC_READ | GENERIC_WRITE, OPEN_EXISTING, FILE_ATTRIBUTE_NORMAL */
			DWORD handle = (DWORD)(intptr_t)CreateFileW("/dev/null", 0xC0000000u, 0, NULL, 3, 0x80, NULL);
			if (handle == (DWORD)-1) {
				result = LINEERR_RESOURCEUNAVAIL;
			} else {
				memcpy(lpDeviceID + 1, &handle, 4);
				memcpy((char *)(lpDeviceID + 1) + 4, name, size - 4);
				lpDeviceID->dwStringSize = size;
				lpDeviceID->dwStringOffset = lpDeviceID->dwUsedSize;
				lpDeviceID->dwUsedSize = lpDeviceID->dwNeededSize;
			}
		}
	}
	pthread_mutex_unlock(&mutex);
	return result;
}

/* kernel32: opens an existing file; its handle is its descriptor, INVALID_HANDLE_VALUE (-1) when it cannot be opened */
HANDLE CreateFileW(const char *lpFileName, DWORD dwDesiredAccess, DWORD dwShareMode, void *lpSecurityAttributes,
	DWORD dwCreationDisposition, DWORD dwFlagsAndAttributes, HANDLE hTemplateFile)
{
	int read = dwDesiredAccess & 0x80000000u, write = dwDesiredAccess & 0x40000000u;
	int fd = open(lpFileName, read && write ? O_RDWR : write ? O_WRONLY : O_RDONLY);
	if (fd >= (int)sizeof opened) {
		close(fd);
		fd = -1;
	}
	if (fd >= 0)
		opened[fd] = 1;
	return (HANDLE)(intptr_t)fd;
}

/* Closes only what CreateFile or lineGetID handed out */
int CloseHandle(HANDLE hObject)
{
	intptr_t fd = (intptr_t)hObject;
	if (fd < 0 || fd >= (intptr_t)sizeof opened || !opened[fd])
		return 0;
	opened[fd] = 0;
	return close(fd) == 0;
}
