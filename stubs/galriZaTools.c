/*
 * Stand-in for galriZaTools.dll, the maker's native helper library, and for the USB HID device
 * behind it; neither can be had here. The build compiles this file with gcc into a shared
 * library named galriZaTools.dll beside the program. The device is a small zeroed memory: a
 * report written to it readies one reply, which ReadHidData hands back.
 */
#include <stdint.h>
#include <string.h>

#define MEMORY_SIZE 4096
#define REPLY_SIZE 65

#pragma pack(push, 1)
typedef struct
{
    uint16_t cmd;
    uint16_t cmd_params;
    uint16_t len;
    uint16_t crc;
    uint32_t total_len;
    uint32_t offset;
} header_t;
#pragma pack(pop)

static unsigned char memory[MEMORY_SIZE];
static unsigned char reply[REPLY_SIZE];
static int reply_ready;

static int fits(uint32_t offset, uint32_t len)
{
    return offset <= MEMORY_SIZE && len <= MEMORY_SIZE - offset;
}

/* CRC-16/CCITT-FALSE: polynomial 0x1021, start 0xFFFF. */
int crc16(const unsigned char *data, int len)
{
    uint16_t crc = 0xFFFF;
    for (int i = 0; i < len; i++)
    {
        crc ^= (uint16_t)(data[i] << 8);
        for (int bit = 0; bit < 8; bit++)
        {
            crc = (crc & 0x8000) ? (uint16_t)((crc << 1) ^ 0x1021) : (uint16_t)(crc << 1);
        }
    }
    return crc;
}

/* A 64-byte write report: header at byte 3, data at byte 19. A reply byte 2 of 0x05 accepts it. */
unsigned int WriteHidData(const unsigned char *data, unsigned int length)
{
    header_t header;
    memcpy(&header, data + 3, sizeof header);
    int count = header.len < 64 - 19 ? header.len : 64 - 19;
    memset(reply, 0, REPLY_SIZE);
    if (fits(header.offset, header.len) && header.crc == crc16(data + 19, count))
    {
        memcpy(memory + header.offset, data + 19, count);
        reply[2] = 0x05;
    }
    reply_ready = 1;
    return 1;
}

/* A 65-byte read request: header at byte 2. The reply echoes cmd in cmd_params, data at byte 19. */
unsigned int WriteHidAdvance(const unsigned char *data, unsigned int length)
{
    header_t header;
    memcpy(&header, data + 2, sizeof header);
    memset(reply, 0, REPLY_SIZE);
    if (fits(header.offset, header.len))
    {
        int count = header.len < REPLY_SIZE - 19 ? header.len : REPLY_SIZE - 19;
        header_t answer = { 0, header.cmd, header.len, 0, header.total_len, header.offset };
        memcpy(reply + 3, &answer, sizeof answer);
        memcpy(reply + 19, memory + header.offset, count);
    }
    else
    {
        header_t answer = { 0xFFFF, header.cmd, 0, 0, 0, 0 };
        memcpy(reply + 3, &answer, sizeof answer);
    }
    reply_ready = 1;
    return 1;
}

/* Hands back the readied reply, at most length bytes: 0, or 1 when none is ready. */
unsigned int ReadHidData(unsigned char *data, unsigned int length)
{
    if (!reply_ready)
    {
        return 1;
    }
    memcpy(data, reply, length < REPLY_SIZE ? length : REPLY_SIZE);
    reply_ready = 0;
    return 0;
}
