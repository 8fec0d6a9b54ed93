/*
 * Stand-in for the MFS100 scanner's template engine (iengine_ansi_iso.dll): not the maker's code.
 * Written from what the stand-in driver MFS100Dll.c needs of it.
 */
#ifndef IENGINE_ANSI_ISO_H
#define IENGINE_ANSI_ISO_H

#define IENGINE_FORMAT_ISO 0  /* ISO/IEC 19794-2:2005 finger minutiae record */
#define IENGINE_FORMAT_ANSI 1 /* ANSI INCITS 378-2004 finger minutiae record */

#define IENGINE_MAX_MINUTIAE 150

#define IENGINE_E_BLANKIMAGE -1114
#define IENGINE_E_NULLPARAM -1121
#define IENGINE_E_BAD_TEMPLATE -1135
#define IENGINE_E_NULL_TEMPLATE -1138

typedef struct
{
    int blocks;        /* blocks in the frame */
    int fingerBlocks;  /* blocks whose ridge contrast shows a finger */
    int ridgeContrast; /* mean standard deviation of the finger's blocks */
    int fingerGray;    /* mean gray of the finger's blocks, 255 without a finger */
} IEngineSegmentation;

typedef struct
{
    double mean; /* gray */
    double sd;   /* standard deviation of the gray */
    int finger;  /* whether its ridge contrast shows a finger */
} IEngineBlock;

/* Splits the frame into blocks and tells which the finger covers (blocks: one a block, may be NULL). */
void IEngine_Segment(const unsigned char *raw, int width, int height, IEngineBlock *blocks, IEngineSegmentation *seg);

/* Writes the frame's feature points as a record of the format; 0, or a negative code. */
int IEngine_ExtractTemplate(const unsigned char *raw, int width, int height, int format, unsigned char *record, int *length);

/* Scores two records of the format from 0 (no point pairs) to 100 (every point pairs); 0, or a negative code. */
int IEngine_MatchTemplates(const unsigned char *probe, const unsigned char *gallery, int format, int *score);

#endif
