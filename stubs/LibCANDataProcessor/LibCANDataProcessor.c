/*
 * Stand-in for the native LibCANDataProcessor.dll that 027 (MelviRix.CAN.CANDataProcessor) calls
 * through OpenConvert / ConvertCANMsg / CloseConvert. Written from its callers only.
 *
 * OpenConvert reads the signal file that 027's CANSettingFileWriter.Write produces:
 *   canbus setting file
 *   1                      (file version)
 *   <baud rate>
 *   <signal count>
 *   then one line per signal, numbered from 1 in message-then-signal order:
 *   no,msgId,frameFormat,msgByteNum,startBit,bitSize,valueType,byteOrder,factor,offset,msgName,sigName,unit,max,min
 * (valueType 0 unsigned, 1 signed, 2 float, 3 double; byteOrder 0 little, 1 big).
 *
 * Bit layout follows 027's own encoder (CANSignalSetting.SignalValue, CANMessageSetting
 * .GetMessageBytes): the frame bytes are one little-endian 64-bit word and a signal occupies
 * bitSize bits from bit startBit (bit 0 = least significant bit of byte 0). For a big-endian
 * signal the message's first msgByteNum bytes are reversed before the bits are taken.
 * The returned value is raw * factor + offset (CANDataProcessor.ParseCANMsg undoes that scaling).
 */
#define _GNU_SOURCE
#include <locale.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define CONVERT_MAX_SIGNAL_NUM 64   /* size of the index/value buffers CANDataProcessor passes */

typedef struct {
    uint32_t index;     /* zero-based signal number in the file's order */
    uint32_t msg_id;
    int msg_byte_num;
    int start_bit;
    int bit_size;
    int value_type;
    int big_endian;
    double factor;
    double offset;
} can_signal;

typedef struct {
    int count;
    can_signal *signals;
} convert_context;

static void chomp(char *s)
{
    size_t n = strlen(s);
    while (n > 0 && (s[n - 1] == '\n' || s[n - 1] == '\r'))
        s[--n] = '\0';
}

/* Parses the ten leading numeric fields of a signal line; the names that follow are not needed. */
static int parse_signal_line(char *line, locale_t c_locale, int *no, can_signal *sig)
{
    double v[10];
    char *p = line;
    for (int i = 0; i < 10; i++) {
        char *end;
        v[i] = strtod_l(p, &end, c_locale);
        if (end == p || (*end != ',' && *end != '\0'))
            return 0;
        if (i < 9 && *end != ',')
            return 0;
        p = end + (*end == ',' ? 1 : 0);
    }
    *no = (int)v[0];
    sig->msg_id = (uint32_t)v[1];
    sig->msg_byte_num = (int)v[3];
    sig->start_bit = (int)v[4];
    sig->bit_size = (int)v[5];
    sig->value_type = (int)v[6];
    sig->big_endian = ((int)v[7] == 1);
    sig->factor = v[8];
    sig->offset = v[9];
    return 1;
}

void *OpenConvert(const char *path)
{
    char line[4096];
    convert_context *ctx = NULL;
    locale_t c_locale = (locale_t)0;
    FILE *f = path ? fopen(path, "r") : NULL;
    if (!f)
        return NULL;

    c_locale = newlocale(LC_NUMERIC_MASK, "C", (locale_t)0);
    if (!c_locale)
        goto fail;

    /* Header: mark, version, baud rate, signal count. */
    if (!fgets(line, sizeof line, f)) goto fail;
    chomp(line);
    if (strcmp(line, "canbus setting file") != 0) goto fail;
    if (!fgets(line, sizeof line, f)) goto fail;
    if (atoi(line) != 1) goto fail;
    if (!fgets(line, sizeof line, f)) goto fail;
    if (!fgets(line, sizeof line, f)) goto fail;
    int count = atoi(line);
    if (count < 0) goto fail;

    ctx = calloc(1, sizeof *ctx);
    if (!ctx) goto fail;
    ctx->signals = calloc(count > 0 ? count : 1, sizeof *ctx->signals);
    if (!ctx->signals) goto fail;

    for (int i = 0; i < count; i++) {
        int no = 0;
        if (!fgets(line, sizeof line, f)) goto fail;
        chomp(line);
        if (!parse_signal_line(line, c_locale, &no, &ctx->signals[i])) goto fail;
        if (no < 1 || no > count) goto fail;
        ctx->signals[i].index = (uint32_t)(no - 1);
    }
    ctx->count = count;
    fclose(f);
    freelocale(c_locale);
    return ctx;

fail:
    if (ctx) {
        free(ctx->signals);
        free(ctx);
    }
    if (c_locale)
        freelocale(c_locale);
    fclose(f);
    return NULL;
}

/* Reverses the low byte_num bytes of the word, as 027's EndianConvert does (it is its own inverse). */
static uint64_t endian_convert(uint64_t word, int byte_num)
{
    uint8_t b[8], r[8];
    for (int i = 0; i < 8; i++)
        b[i] = r[i] = (uint8_t)(word >> (8 * i));
    for (int i = 0; i < byte_num; i++)
        r[i] = b[byte_num - i - 1];
    uint64_t out = 0;
    for (int i = 0; i < 8; i++)
        out |= (uint64_t)r[i] << (8 * i);
    return out;
}

/* Returns 1 and the scaled value when the signal's bits are in the frame and its type fits. */
static int decode_signal(const can_signal *s, const uint8_t *data, int len, double *value)
{
    if (s->bit_size <= 0 || s->start_bit < 0 || s->start_bit + s->bit_size > 64)
        return 0;
    if (s->big_endian) {
        if (s->msg_byte_num < 1 || s->msg_byte_num > 8 || s->msg_byte_num > len)
            return 0;
    } else if (s->start_bit + s->bit_size > len * 8) {
        return 0;
    }

    uint64_t word = 0;
    for (int i = 0; i < len && i < 8; i++)
        word |= (uint64_t)data[i] << (8 * i);
    if (s->big_endian)
        word = endian_convert(word, s->msg_byte_num);

    uint64_t raw = word >> s->start_bit;
    if (s->bit_size < 64)
        raw &= (((uint64_t)1) << s->bit_size) - 1;

    double v;
    switch (s->value_type) {
    case 0: /* unsigned */
        v = (double)raw;
        break;
    case 1: /* signed: two's complement in bit_size bits */
        if (s->bit_size < 64 && (raw >> (s->bit_size - 1)) & 1)
            raw |= ~((((uint64_t)1) << s->bit_size) - 1);
        v = (double)(int64_t)raw;
        break;
    case 2: { /* float: IEEE single in 32 bits */
        if (s->bit_size != 32)
            return 0;
        uint32_t u = (uint32_t)raw;
        float fl;
        memcpy(&fl, &u, sizeof fl);
        v = fl;
        break;
    }
    case 3: { /* double: IEEE double in 64 bits */
        if (s->bit_size != 64)
            return 0;
        double d;
        memcpy(&d, &raw, sizeof d);
        v = d;
        break;
    }
    default:
        return 0;
    }
    *value = v * s->factor + s->offset;
    return 1;
}

void ConvertCANMsg(void *context, uint32_t msgId, const uint8_t *msgData, uint8_t msgDataLen,
                   uint32_t *signalIndexes, float *signalValues,
                   int *convertedSignalNum, int *unconvertedSignalNum)
{
    convert_context *ctx = context;
    int converted = 0, unconverted = 0;
    if (ctx && msgData) {
        for (int i = 0; i < ctx->count; i++) {
            const can_signal *s = &ctx->signals[i];
            double value;
            if (s->msg_id != msgId)
                continue;
            if (converted < CONVERT_MAX_SIGNAL_NUM && decode_signal(s, msgData, msgDataLen, &value)) {
                signalIndexes[converted] = s->index;
                signalValues[converted] = (float)value;
                converted++;
            } else {
                unconverted++;
            }
        }
    }
    if (convertedSignalNum) *convertedSignalNum = converted;
    if (unconvertedSignalNum) *unconvertedSignalNum = unconverted;
}

void CloseConvert(void *context)
{
    convert_context *ctx = context;
    if (ctx) {
        free(ctx->signals);
        free(ctx);
    }
}
