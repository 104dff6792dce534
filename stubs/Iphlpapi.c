/* Stand-in for Windows' ICMP helper (Iphlpapi.dll): IcmpCreateFile, IcmpCloseHandle and IcmpSendEcho2
   on a raw ICMP socket, which needs root. */
#include <stdint.h>
#include <string.h>
#include <time.h>
#include <unistd.h>
#include <poll.h>
#include <sys/socket.h>
#include <netinet/in.h>
#include <netinet/ip.h>
#include <netinet/ip_icmp.h>

#define IP_TTL_EXPIRED_TRANSIT 11013

/* The layouts that TracerouteWindowsTest.cs declares. */
typedef struct
{
    uint8_t Ttl, Tos, Flags, OptionsSize;
    void *OptionsData;
} IP_OPTION_INFORMATION;

typedef struct
{
    uint32_t Address;
    uint32_t Status;
    uint32_t RoundTripTime;
    uint16_t DataSize;
    uint16_t Reserved;
    void *Data;
    IP_OPTION_INFORMATION Options;
} ICMP_ECHO_REPLY;

static uint16_t sequence;

static uint16_t checksum(const uint16_t *words, size_t length)
{
    uint32_t sum = 0;
    for (; length > 1; length -= 2)
        sum += *words++;
    if (length)
        sum += *(const uint8_t *)words;
    while (sum >> 16)
        sum = (sum & 0xffff) + (sum >> 16);
    return (uint16_t)~sum;
}

static long long now_ms(void)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    return now.tv_sec * 1000LL + now.tv_nsec / 1000000;
}

/* The handle is the socket plus one, so that 0 says it failed. */
intptr_t IcmpCreateFile(void)
{
    int fd = socket(AF_INET, SOCK_RAW, IPPROTO_ICMP);
    return fd < 0 ? 0 : fd + 1;
}

int IcmpCloseHandle(intptr_t handle)
{
    return close((int)handle - 1) == 0;
}

/* Sends one echo request with the options' TTL and waits for its echo reply, or for a time-exceeded
   message that quotes it. Returns 1 with the reply filled in, or 0 when nothing came in time. */
uint32_t IcmpSendEcho2(intptr_t handle, void *event, void *apcRoutine, void *apcContext, uint32_t destination,
    const void *requestData, uint16_t requestSize, const IP_OPTION_INFORMATION *options,
    ICMP_ECHO_REPLY *reply, uint32_t replySize, uint32_t timeout)
{
    int fd = (int)handle - 1;
    uint16_t request[(sizeof(struct icmphdr) + UINT16_MAX + 1) / 2];
    struct icmphdr *echo = (struct icmphdr *)request;
    size_t length = sizeof *echo + requestSize;
    memset(echo, 0, sizeof *echo);
    echo->type = ICMP_ECHO;
    echo->un.echo.id = htons((uint16_t)getpid());
    echo->un.echo.sequence = htons(++sequence);
    memcpy(echo + 1, requestData, requestSize);
    echo->checksum = checksum(request, length);

    int ttl = options->Ttl;
    struct sockaddr_in to = { .sin_family = AF_INET, .sin_addr.s_addr = destination };
    if (setsockopt(fd, IPPROTO_IP, IP_TTL, &ttl, sizeof ttl) < 0 ||
        sendto(fd, request, length, 0, (struct sockaddr *)&to, sizeof to) < 0)
        return 0;

    long long sent = now_ms(), left;
    uint8_t answer[UINT16_MAX + 1];
    while ((left = sent + timeout - now_ms()) > 0)
    {
        struct pollfd ready = { .fd = fd, .events = POLLIN };
        if (poll(&ready, 1, (int)left) <= 0)
            return 0;
        ssize_t got = recv(fd, answer, sizeof answer, 0);
        if (got < 0)
            return 0;
        uint8_t *end = answer + got;
        struct iphdr *ip = (struct iphdr *)answer;
        struct icmphdr *icmp = (struct icmphdr *)(answer + ip->ihl * 4);
        if ((uint8_t *)(icmp + 1) > end)
            continue;

        /* A time-exceeded message quotes the IP header and first eight bytes of the request. */
        struct icmphdr *quoted = icmp;
        uint32_t status = 0;
        if (icmp->type == ICMP_TIME_EXCEEDED && (uint8_t *)(icmp + 1) + sizeof(struct iphdr) <= end)
        {
            struct iphdr *inner = (struct iphdr *)(icmp + 1);
            quoted = (struct icmphdr *)((uint8_t *)inner + inner->ihl * 4);
            status = IP_TTL_EXPIRED_TRANSIT;
        }
        else if (icmp->type != ICMP_ECHOREPLY)
            continue;
        if ((uint8_t *)(quoted + 1) > end || quoted->un.echo.id != echo->un.echo.id ||
            quoted->un.echo.sequence != echo->un.echo.sequence)
            continue;

        memset(reply, 0, sizeof *reply);
        reply->Address = ip->saddr;
        reply->Status = status;
        reply->RoundTripTime = (uint32_t)(now_ms() - sent);
        reply->Options.Ttl = ip->ttl;
        return 1;
    }
    return 0;
}
