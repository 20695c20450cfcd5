/* Stand-in for kernel32.dll GetSystemFirmwareTable, which sydenor.exe calls, so that it runs
   under Mono on Linux (built as libkernel32.so and loaded with LD_PRELOAD, since Mono maps
   kernel32.dll into its own process). Not Windows: the raw SMBIOS data is built from Linux's
   smbios_entry_point and DMI files in /sys/firmware/dmi/tables, or in the folder named by
   KERNEL32_STUB_DMI. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

static long ReadAll(const char *folder, const char *name, unsigned char *buffer, long size) {
  char path[4096];
  snprintf(path, sizeof path, "%s/%s", folder, name);
  FILE *file = fopen(path, "rb");
  if (!file) return -1;
  long count = (long)fread(buffer, 1, (size_t)size, file);
  fclose(file);
  return count;
}

uint32_t GetSystemFirmwareTable(uint32_t provider, uint32_t table, void *buffer, uint32_t size) {
  static unsigned char entry[64], dmi[1 << 20];
  const char *folder = getenv("KERNEL32_STUB_DMI");
  (void)table;
  if (provider != 0x52534D42) return 0;
  if (!folder) folder = "/sys/firmware/dmi/tables";
  long entryLength = ReadAll(folder, "smbios_entry_point", entry, sizeof entry);
  long length = ReadAll(folder, "DMI", dmi, sizeof dmi);
  /* The RawSMBIOSData header: calling method, major, minor, DMI revision, table length. */
  unsigned char header[8] = {0};
  if (entryLength >= 10 && memcmp(entry, "_SM3_", 5) == 0) { header[1] = entry[7]; header[2] = entry[8]; header[3] = entry[9]; }
  else if (entryLength >= 31 && memcmp(entry, "_SM_", 4) == 0) { header[1] = entry[6]; header[2] = entry[7]; header[3] = entry[30]; }
  else return 0;
  if (length < 0) return 0;
  for (int i = 0; i < 4; i++) header[4 + i] = (unsigned char)((unsigned long)length >> (8 * i));
  uint32_t required = 8 + (uint32_t)length;
  if (!buffer || size < required) return required;
  memcpy(buffer, header, 8);
  memcpy((unsigned char *)buffer + 8, dmi, (size_t)length);
  return required;
}
