/* Stand-in for the vendor's RS232Flash.dll, the EC device DLL that EC (ZenvoLix/src/EC.cs)
 * calls; it is not the vendor's code. It keeps the packets written and hands them back, oldest
 * first, as the device's replies. Built by gcc into RS232Flash.dll.so. */
typedef struct
{
    int dwRWSize;
    unsigned char Data[64];
} _PARAMS_RW_INFO;

#define QUEUE_SIZE 64

static _PARAMS_RW_INFO queue[QUEUE_SIZE];
static int head, count;

int Open_ECDLL(void)
{
    return 1;
}

int Close_ECDLL(void)
{
    return 1;
}

/* bRWFlag: nonzero writes the packet, zero reads the oldest one written; false when none waits
 * or the queue is full. */
int RWData(int bRWFlag, _PARAMS_RW_INFO *pRWInfo)
{
    if (bRWFlag)
    {
        if (count == QUEUE_SIZE)
            return 0;
        queue[(head + count) % QUEUE_SIZE] = *pRWInfo;
        count++;
        return 1;
    }
    if (count == 0)
        return 0;
    *pRWInfo = queue[head];
    head = (head + 1) % QUEUE_SIZE;
    count--;
    return 1;
}
