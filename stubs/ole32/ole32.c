/*
 * Stand-in for the COM runtime (ole32.dll), which this machine lacks: only the three calls that
 * COMService makes. A registered class object is kept (AddRef) until it is revoked (Release);
 * nothing serves it to other processes.
 */
#include <stdint.h>

typedef struct IUnknown IUnknown;
typedef struct
{
	int32_t (*QueryInterface)(IUnknown *self, const void *riid, void **ppv);
	uint32_t (*AddRef)(IUnknown *self);
	uint32_t (*Release)(IUnknown *self);
} IUnknownVtbl;
struct IUnknown
{
	const IUnknownVtbl *lpVtbl;
};

#define MAX_CLASS_OBJECTS 64
#define E_FAIL ((int32_t)0x80004005)
#define CO_E_OBJNOTREG ((int32_t)0x800401FB)

static IUnknown *classObjects[MAX_CLASS_OBJECTS];

int32_t CoInitializeSecurity(void *secDesc, int32_t authSvcCount, void *authSvc, void *reserved1, uint32_t authnLevel,
	uint32_t impLevel, void *authList, uint32_t capabilities, void *reserved3)
{
	return 0;
}

int32_t CoRegisterClassObject(const void *clsid, IUnknown *unk, uint32_t clsContext, uint32_t flags, uint32_t *cookie)
{
	for (uint32_t i = 0; i < MAX_CLASS_OBJECTS; i++)
	{
		if (classObjects[i] == 0)
		{
			unk->lpVtbl->AddRef(unk);
			classObjects[i] = unk;
			*cookie = i + 1;
			return 0;
		}
	}
	return E_FAIL;
}

int32_t CoRevokeClassObject(uint32_t cookie)
{
	if (cookie == 0 || cookie > MAX_CLASS_OBJECTS || classObjects[cookie - 1] == 0)
		return CO_E_OBJNOTREG;
	IUnknown *unk = classObjects[cookie - 1];
	classObjects[cookie - 1] = 0;
	unk->lpVtbl->Release(unk);
	return 0;
}
