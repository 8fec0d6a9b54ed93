/*
 * Stand-in for the MFS100 scanner's template engine (iengine_ansi_iso.dll): not the maker's code.
 * It finds feature points in a frame (ridge endings and bifurcations of the thinned ridges inside the
 * finger), writes them as an ISO/IEC 19794-2:2005 or an ANSI INCITS 378-2004 finger minutiae record,
 * and matches two records by pairing points close in place and angle. No alignment is sought.
 */
#include <math.h>
#include <stdlib.h>
#include <string.h>

#include "iengine_ansi_iso.h"

#define BLOCK 16
#define FINGER_CONTRAST 20 /* a block's standard deviation from which it shows ridges */
#define BRANCH_STEPS 8     /* pixels walked along a ridge to find a point's direction */
#define PAIR_DISTANCE 10   /* pixels */
#define PAIR_ANGLE 20      /* degrees */
#define RESOLUTION_PPCM 197 /* 500 dpi */

typedef struct
{
    int x, y;
    int angle; /* degrees, counter-clockwise from the x axis */
    int type;  /* 1 ridge ending, 2 ridge bifurcation */
    int quality;
} Minutia;

/* Neighbours in circular order: N, NE, E, SE, S, SW, W, NW. */
static const int DX[8] = { 0, 1, 1, 1, 0, -1, -1, -1 };
static const int DY[8] = { -1, -1, 0, 1, 1, 1, 0, -1 };

static void BlockStats(const unsigned char *raw, int width, int height, int bx, int by, double *mean, double *sd)
{
    double sum = 0, squares = 0;
    int n = 0;

    for (int y = by * BLOCK; y < height && y < (by + 1) * BLOCK; y++)
    {
        for (int x = bx * BLOCK; x < width && x < (bx + 1) * BLOCK; x++)
        {
            sum += raw[y * width + x];
            squares += raw[y * width + x] * raw[y * width + x];
            n++;
        }
    }
    *mean = sum / n;
    *sd = sqrt(fmax(0, squares / n - *mean * *mean));
}

void IEngine_Segment(const unsigned char *raw, int width, int height, IEngineBlock *blocks, IEngineSegmentation *seg)
{
    int bw = (width + BLOCK - 1) / BLOCK, bh = (height + BLOCK - 1) / BLOCK;
    double contrastSum = 0, graySum = 0;
    IEngineBlock block;

    seg->blocks = bw * bh;
    seg->fingerBlocks = 0;
    for (int by = 0; by < bh; by++)
    {
        for (int bx = 0; bx < bw; bx++)
        {
            BlockStats(raw, width, height, bx, by, &block.mean, &block.sd);
            block.finger = block.sd >= FINGER_CONTRAST;
            if (blocks != NULL)
            {
                blocks[by * bw + bx] = block;
            }
            if (block.finger)
            {
                seg->fingerBlocks++;
                contrastSum += block.sd;
                graySum += block.mean;
            }
        }
    }
    seg->ridgeContrast = seg->fingerBlocks > 0 ? (int)(contrastSum / seg->fingerBlocks) : 0;
    seg->fingerGray = seg->fingerBlocks > 0 ? (int)(graySum / seg->fingerBlocks) : 255;
}

/* Zhang-Suen thinning of the ridge pixels (1) down to one-pixel-wide lines. */
static void Thin(unsigned char *img, int width, int height)
{
    unsigned char *marked = malloc(width * height);
    int changed = 1;

    while (changed)
    {
        changed = 0;
        for (int pass = 0; pass < 2; pass++)
        {
            memset(marked, 0, width * height);
            for (int y = 1; y < height - 1; y++)
            {
                for (int x = 1; x < width - 1; x++)
                {
                    int p[8], count = 0, transitions = 0;

                    if (!img[y * width + x])
                    {
                        continue;
                    }
                    for (int k = 0; k < 8; k++)
                    {
                        p[k] = img[(y + DY[k]) * width + x + DX[k]];
                        count += p[k];
                    }
                    for (int k = 0; k < 8; k++)
                    {
                        transitions += !p[k] && p[(k + 1) % 8];
                    }
                    if (count < 2 || count > 6 || transitions != 1)
                    {
                        continue;
                    }
                    if (pass == 0 ? (p[0] && p[2] && p[4]) || (p[2] && p[4] && p[6])
                                  : (p[0] && p[2] && p[6]) || (p[0] && p[4] && p[6]))
                    {
                        continue;
                    }
                    marked[y * width + x] = 1;
                }
            }
            for (int i = 0; i < width * height; i++)
            {
                if (marked[i])
                {
                    img[i] = 0;
                    changed = 1;
                }
            }
        }
    }
    free(marked);
}

/* Follows the ridge line from (x, y) through neighbour k and gives where it is after a few steps. */
static void Walk(const unsigned char *skel, int width, int height, int x, int y, int k, int *ex, int *ey)
{
    int px = x, py = y, cx = x + DX[k], cy = y + DY[k];

    for (int step = 1; step < BRANCH_STEPS; step++)
    {
        int next = -1;

        for (int j = 0; j < 8 && next < 0; j++)
        {
            int nx = cx + DX[j], ny = cy + DY[j];

            if (nx < 0 || ny < 0 || nx >= width || ny >= height || !skel[ny * width + nx]
                || (nx == px && ny == py) || (abs(nx - x) <= 1 && abs(ny - y) <= 1))
            {
                continue;
            }
            next = j;
        }
        if (next < 0)
        {
            break;
        }
        px = cx;
        py = cy;
        cx += DX[next];
        cy += DY[next];
    }
    *ex = cx;
    *ey = cy;
}

/* Ridge endings and bifurcations of the thinned ridges, away from the finger's edge; their count, or -1 for no finger. */
static int FindMinutiae(const unsigned char *raw, int width, int height, Minutia *found)
{
    int bw = (width + BLOCK - 1) / BLOCK, bh = (height + BLOCK - 1) / BLOCK, count = 0;
    IEngineBlock *blocks = malloc(bw * bh * sizeof *blocks);
    unsigned char *interior = calloc(bw * bh, 1), *skel = calloc(width * height, 1);
    IEngineSegmentation seg;

    IEngine_Segment(raw, width, height, blocks, &seg);
    for (int by = 0; by < bh; by++)
    {
        for (int bx = 0; bx < bw; bx++)
        {
            int inside = 1;

            for (int k = 0; k < 8; k++)
            {
                int nx = bx + DX[k], ny = by + DY[k];
                inside = inside && nx >= 0 && ny >= 0 && nx < bw && ny < bh && blocks[ny * bw + nx].finger;
            }
            interior[by * bw + bx] = inside && blocks[by * bw + bx].finger;
            if (!blocks[by * bw + bx].finger)
            {
                continue;
            }
            for (int y = by * BLOCK; y < height && y < (by + 1) * BLOCK; y++)
            {
                for (int x = bx * BLOCK; x < width && x < (bx + 1) * BLOCK; x++)
                {
                    skel[y * width + x] = x > 0 && y > 0 && x < width - 1 && y < height - 1 && raw[y * width + x] < blocks[by * bw + bx].mean;
                }
            }
        }
    }
    Thin(skel, width, height);

    for (int y = 1; y < height - 1 && count < IENGINE_MAX_MINUTIAE; y++)
    {
        for (int x = 1; x < width - 1 && count < IENGINE_MAX_MINUTIAE; x++)
        {
            int p[8], crossings = 0, branches = 0, ex, ey;
            double sx = 0, sy = 0, sd = blocks[(y / BLOCK) * bw + x / BLOCK].sd;

            if (!skel[y * width + x] || !interior[(y / BLOCK) * bw + x / BLOCK])
            {
                continue;
            }
            for (int k = 0; k < 8; k++)
            {
                p[k] = skel[(y + DY[k]) * width + x + DX[k]];
            }
            for (int k = 0; k < 8; k++)
            {
                crossings += p[k] != p[(k + 1) % 8];
            }
            if (crossings != 2 && crossings != 6)
            {
                continue;
            }
            /* Each branch starts where the neighbours turn from background to ridge. */
            for (int k = 0; k < 8; k++)
            {
                if (!p[k] && p[(k + 1) % 8])
                {
                    Walk(skel, width, height, x, y, (k + 1) % 8, &ex, &ey);
                    sx += ex;
                    sy += ey;
                    branches++;
                }
            }
            found[count].x = x;
            found[count].y = y;
            found[count].type = crossings == 2 ? 1 : 2;
            found[count].angle = ((int)lround(atan2(sy / branches - y, x - sx / branches) * 180 / M_PI) + 360) % 360;
            found[count].quality = sd >= 64 ? 100 : (int)(sd * 100 / 64);
            count++;
        }
    }

    free(blocks);
    free(interior);
    free(skel);
    return seg.fingerBlocks > 0 ? count : -1;
}

static void Put16(unsigned char *p, int value)
{
    p[0] = (unsigned char)(value >> 8);
    p[1] = (unsigned char)value;
}

static int Get16(const unsigned char *p)
{
    return p[0] << 8 | p[1];
}

/* The record's header: ISO has a 4-byte length, ANSI a 2-byte length and a CBEFF product identifier. */
static int HeaderLength(int format)
{
    return format == IENGINE_FORMAT_ISO ? 24 : 26;
}

int IEngine_ExtractTemplate(const unsigned char *raw, int width, int height, int format, unsigned char *record, int *length)
{
    Minutia found[IENGINE_MAX_MINUTIAE];
    int count, header = HeaderLength(format), quality = 0;
    unsigned char *view = record + header;

    if (raw == NULL || record == NULL || length == NULL)
    {
        return IENGINE_E_NULLPARAM;
    }
    count = FindMinutiae(raw, width, height, found);
    if (count < 0)
    {
        return IENGINE_E_BLANKIMAGE;
    }

    *length = header + 4 + 6 * count + 2;
    memset(record, 0, *length);
    memcpy(record, "FMR\0 20\0", 8);
    if (format == IENGINE_FORMAT_ISO)
    {
        Put16(record + 8, *length >> 16);
        Put16(record + 10, *length);
    }
    else
    {
        Put16(record + 8, *length);
    }
    Put16(record + header - 10, width);
    Put16(record + header - 8, height);
    Put16(record + header - 6, RESOLUTION_PPCM);
    Put16(record + header - 4, RESOLUTION_PPCM);
    record[header - 2] = 1; /* finger views */

    for (int i = 0; i < count; i++)
    {
        unsigned char *m = view + 4 + 6 * i;

        Put16(m, found[i].type << 14 | found[i].x);
        Put16(m + 2, found[i].y);
        m[4] = format == IENGINE_FORMAT_ISO ? (found[i].angle * 256 / 360) % 256 : found[i].angle / 2;
        m[5] = found[i].quality;
        quality += found[i].quality;
    }
    view[2] = count > 0 ? quality / count : 0;
    view[3] = count;
    return 0;
}

/* Reads a record of the format; the count of its points, or IENGINE_E_BAD_TEMPLATE. */
static int ReadTemplate(const unsigned char *record, int format, Minutia *points)
{
    int header = HeaderLength(format), count;
    long length;

    if (memcmp(record, "FMR\0 20\0", 8) != 0)
    {
        return IENGINE_E_BAD_TEMPLATE;
    }
    count = record[header + 3];
    length = format == IENGINE_FORMAT_ISO ? (long)Get16(record + 8) << 16 | Get16(record + 10) : Get16(record + 8);
    if (record[header - 2] != 1 || length != header + 4 + 6 * count + 2 || count > IENGINE_MAX_MINUTIAE)
    {
        return IENGINE_E_BAD_TEMPLATE;
    }
    for (int i = 0; i < count; i++)
    {
        const unsigned char *m = record + header + 4 + 6 * i;

        points[i].x = Get16(m) & 0x3FFF;
        points[i].y = Get16(m + 2) & 0x3FFF;
        points[i].angle = format == IENGINE_FORMAT_ISO ? m[4] * 360 / 256 : m[4] * 2;
    }
    return count;
}

int IEngine_MatchTemplates(const unsigned char *probe, const unsigned char *gallery, int format, int *score)
{
    Minutia p[IENGINE_MAX_MINUTIAE], g[IENGINE_MAX_MINUTIAE];
    unsigned char paired[IENGINE_MAX_MINUTIAE] = { 0 };
    int np, ng, pairs = 0;

    if (probe == NULL || gallery == NULL || score == NULL)
    {
        return IENGINE_E_NULL_TEMPLATE;
    }
    np = ReadTemplate(probe, format, p);
    ng = ReadTemplate(gallery, format, g);
    if (np < 0 || ng < 0)
    {
        return IENGINE_E_BAD_TEMPLATE;
    }

    for (int i = 0; i < np; i++)
    {
        int best = -1, bestDistance = PAIR_DISTANCE * PAIR_DISTANCE + 1;

        for (int j = 0; j < ng; j++)
        {
            int dx = p[i].x - g[j].x, dy = p[i].y - g[j].y, da = abs(p[i].angle - g[j].angle) % 360;

            if (!paired[j] && dx * dx + dy * dy < bestDistance && (da <= PAIR_ANGLE || 360 - da <= PAIR_ANGLE))
            {
                best = j;
                bestDistance = dx * dx + dy * dy;
            }
        }
        if (best >= 0)
        {
            paired[best] = 1;
            pairs++;
        }
    }
    *score = np + ng > 0 ? 200 * pairs / (np + ng) : 0;
    return 0;
}
