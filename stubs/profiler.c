/*
 * Stand-in for the maker's CLR profiler (libFennevioAppProtectProfiler-x64-Linux.so).
 * In production the runtime loads that profiler, which instruments the
 * application and creates its agent. Here nothing is instrumented: the
 * library only asks it for that agent, made through the libagent stand-in
 * with an empty config on the first call, and the same one ever after.
 */
#include <stddef.h>

void *libagent_new_config(void);
void *libagent_new_agent(const char *type, const char *version, void *config);

static void *agent;

void *FennevioAgentInstance(void)
{
    if (agent == NULL)
        agent = libagent_new_agent("agent-dotnet", "stub", libagent_new_config());
    return agent;
}
