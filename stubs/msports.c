/*
 * Stand-in for Windows' msports.dll, the COM port database, so that the imports of ComDB run
 * off Windows. Built into libmsports.so by msports.targets.
 *
 * The database covers COM1 to COM256. It is kept in the text file named by the environment
 * variable COMDB_FILE: the COM numbers in use, one a line. A missing file is a database with
 * every port free. A handle is, as on Windows, pointer-sized: the address of its slot in isOpen.
 */
#include <stdio.h>
#include <stdlib.h>
#include <stdint.h>
#include <errno.h>

#define ERROR_SUCCESS            0
#define ERROR_ACCESS_DENIED      5
#define ERROR_INVALID_PARAMETER  87
#define ERROR_CANTWRITE          1013

#define CDB_REPORT_BITS          0
#define CDB_REPORT_BYTES         1

#define PORTS                    256
#define HANDLES                  64

static unsigned char  inUse[PORTS];        /* inUse[i] is 1 when COM(i+1) is in use */
static unsigned char  isOpen[HANDLES];     /* the handle &isOpen[h] is open when isOpen[h] is 1 */

static int  validHandle(intptr_t h)
{
  uintptr_t  i  = (uintptr_t)h - (uintptr_t)isOpen;
  return i > 0 && i < HANDLES && isOpen[i];
}

int32_t  ComDBOpen(intptr_t *PHComDB)
{
  const char  *path  = getenv("COMDB_FILE");
  FILE        *f     = path ? fopen(path, "r") : NULL;
  int32_t      h;
  int          n;

  *PHComDB = -1;
  if (!path || (!f && errno != ENOENT)) return ERROR_ACCESS_DENIED;
  for (h = 1; h < HANDLES && isOpen[h]; h++) ;
  if (h == HANDLES) { if (f) fclose(f); return ERROR_ACCESS_DENIED; }

  for (n = 0; n < PORTS; n++) inUse[n] = 0;
  if (f)
  {
    while (fscanf(f, "%d", &n) == 1)
      if (n >= 1 && n <= PORTS) inUse[n-1] = 1;
    fclose(f);
  }
  isOpen[h] = 1;
  *PHComDB  = (intptr_t)&isOpen[h];
  return ERROR_SUCCESS;
}

int32_t  ComDBGetCurrentPortUsage(intptr_t HComDB, uint8_t *Buffer, int32_t BufferSize,
                                  uint32_t ReportType, uint32_t *MaxPortsReported)
{
  int  i, n;

  if (!validHandle(HComDB) || (ReportType != CDB_REPORT_BITS && ReportType != CDB_REPORT_BYTES))
    return ERROR_INVALID_PARAMETER;
  if (!Buffer) { *MaxPortsReported = PORTS; return ERROR_SUCCESS; }

  if (ReportType == CDB_REPORT_BITS)
  {
    n = (BufferSize < PORTS/8) ? BufferSize*8 : PORTS;
    for (i = 0; i < n/8; i++) Buffer[i] = 0;
    for (i = 0; i < n; i++)
      if (inUse[i]) Buffer[i/8] |= (uint8_t)(1 << (i%8));
  } else
  {
    n = (BufferSize < PORTS) ? BufferSize : PORTS;
    for (i = 0; i < n; i++) Buffer[i] = inUse[i];
  }
  *MaxPortsReported = n;
  return ERROR_SUCCESS;
}

int32_t  ComDBReleasePort(intptr_t HComDB, int32_t ComNumber)
{
  const char  *path  = getenv("COMDB_FILE");
  FILE        *f;
  int          i;

  if (!validHandle(HComDB) || ComNumber < 1 || ComNumber > PORTS) return ERROR_INVALID_PARAMETER;
  inUse[ComNumber-1] = 0;

  f = path ? fopen(path, "w") : NULL;
  if (!f) return ERROR_CANTWRITE;
  for (i = 0; i < PORTS; i++)
    if (inUse[i]) fprintf(f, "%d\n", i+1);
  return fclose(f) == 0 ? ERROR_SUCCESS : ERROR_CANTWRITE;
}

int32_t  ComDBClose(intptr_t HComDB)
{
  if (!validHandle(HComDB)) return ERROR_INVALID_PARAMETER;
  *(unsigned char *)HComDB = 0;
  return ERROR_SUCCESS;
}
