/*
 * Stand-in for the maker's native agent library (libagent-x86_64-Linux-gnu.so).
 * In production that library connects to the protection service and runs its
 * rules; neither exists here. This file keeps the agent's config, plugins,
 * transactions, timers and tables for real, prints what it is told on stderr,
 * and runs no rules: run_hook never asks for an action.
 *
 * Table type codes, as get_type / geti_type return them:
 *   0 nil, 1 boolean, 2 number, 3 string, 4 table
 */
#define _GNU_SOURCE
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/random.h>
#include <time.h>

enum { TYPE_NIL, TYPE_BOOLEAN, TYPE_NUMBER, TYPE_STRING, TYPE_TABLE };

struct pair
{
    char *name;
    char *value;
};

struct config
{
    struct pair *pairs;
    size_t count;
};

struct agent
{
    char *type;
    char *version;
    struct config *config;
    int enabled;
    char **plugins;
    size_t plugin_count;
};

struct total
{
    char *kind;
    char *name;
    double seconds;
};

struct transaction
{
    struct agent *agent;
    char *uuid;
    int hooks;
    struct total *totals;
    size_t total_count;
};

struct timer
{
    char *kind;
    char *name;
    struct timespec started;
    double seconds;
};

struct table;

struct value
{
    int type;
    int boolean;
    double number;
    char *string;
    size_t length;
    struct table *table;
};

struct entry
{
    char *key;
    struct value value;
};

struct table
{
    int is_array;
    struct entry *entries;
    size_t count;
};

static void *grow(void *items, size_t count, size_t size)
{
    return realloc(items, (count + 1) * size);
}

/* config */

void *libagent_new_config(void)
{
    return calloc(1, sizeof(struct config));
}

int libagent_set_config(struct config *config, const char *name, const char *value)
{
    for (size_t i = 0; i < config->count; i++)
    {
        if (strcmp(config->pairs[i].name, name) == 0)
        {
            free(config->pairs[i].value);
            config->pairs[i].value = strdup(value);
            return 1;
        }
    }
    config->pairs = grow(config->pairs, config->count, sizeof(struct pair));
    config->pairs[config->count].name = strdup(name);
    config->pairs[config->count].value = strdup(value);
    config->count++;
    return 1;
}

static const char *config_get(struct config *config, const char *name)
{
    for (size_t i = 0; i < config->count; i++)
    {
        if (strcmp(config->pairs[i].name, name) == 0)
            return config->pairs[i].value;
    }
    return NULL;
}

/* agent */

void *libagent_new_agent(const char *type, const char *version, struct config *config)
{
    struct agent *agent = calloc(1, sizeof(struct agent));
    agent->type = strdup(type);
    agent->version = strdup(version);
    agent->config = config;
    /* no service to connect to: enabled unless the config turns it off */
    const char *enabled = config_get(config, "enabled");
    agent->enabled = enabled == NULL || strcmp(enabled, "false") != 0;
    return agent;
}

int libagent_is_enabled(struct agent *agent)
{
    return agent->enabled;
}

void libagent_close_agent(struct agent *agent)
{
    for (size_t i = 0; i < agent->config->count; i++)
    {
        free(agent->config->pairs[i].name);
        free(agent->config->pairs[i].value);
    }
    free(agent->config->pairs);
    free(agent->config);
    for (size_t i = 0; i < agent->plugin_count; i++)
        free(agent->plugins[i]);
    free(agent->plugins);
    free(agent->type);
    free(agent->version);
    free(agent);
}

int libagent_report(struct agent *agent, const char *type, const char *name, const char *version)
{
    fprintf(stderr, "libagent: %s %s: report %s %s %s\n", agent->type, agent->version, type, name, version);
    return agent->enabled;
}

int libagent_report_plugin(struct agent *agent, const char *name, const char *hooks, const char *status, const char *version)
{
    if (!agent->enabled)
        return 0;
    fprintf(stderr, "libagent: plugin %s %s (%s) hooks %s\n", name, version, status, hooks);
    agent->plugins = grow(agent->plugins, agent->plugin_count, sizeof(char *));
    agent->plugins[agent->plugin_count++] = strdup(name);
    return 1;
}

int libagent_is_plugin_enabled(struct agent *agent, const char *plugin)
{
    if (!agent->enabled)
        return 0;
    for (size_t i = 0; i < agent->plugin_count; i++)
    {
        if (strcmp(agent->plugins[i], plugin) == 0)
            return 1;
    }
    return 0;
}

void libagent_log(struct agent *agent, const char *target, const char *file, int32_t line, int32_t level, const char *message)
{
    static const char *names[] = { "LOG", "ERROR", "WARN", "INFO", "DEBUG", "TRACE" };
    (void)file;
    (void)line;
    if (!agent->enabled)
        return;
    fprintf(stderr, "%s %s: %s\n", names[level >= 1 && level <= 5 ? level : 0], target, message);
}

/* transactions and timers */

void *libagent_start_transaction(struct agent *agent, const char *id)
{
    if (!agent->enabled)
        return NULL;
    struct transaction *transaction = calloc(1, sizeof(struct transaction));
    transaction->agent = agent;
    if (id != NULL)
    {
        transaction->uuid = strdup(id);
    }
    else
    {
        unsigned char b[16];
        getrandom(b, sizeof b, 0);
        b[6] = (b[6] & 0x0f) | 0x40;
        b[8] = (b[8] & 0x3f) | 0x80;
        transaction->uuid = malloc(37);
        snprintf(transaction->uuid, 37, "%02x%02x%02x%02x-%02x%02x-%02x%02x-%02x%02x-%02x%02x%02x%02x%02x%02x",
                 b[0], b[1], b[2], b[3], b[4], b[5], b[6], b[7], b[8], b[9], b[10], b[11], b[12], b[13], b[14], b[15]);
    }
    return transaction;
}

char *libagent_transaction_uuid(struct transaction *transaction)
{
    return strdup(transaction->uuid);
}

void libagent_finish_transaction(struct transaction *transaction)
{
    fprintf(stderr, "libagent: transaction %s finished, %d hooks run\n", transaction->uuid, transaction->hooks);
    for (size_t i = 0; i < transaction->total_count; i++)
    {
        struct total *total = &transaction->totals[i];
        fprintf(stderr, "libagent:   %s %s: %.6f s\n", total->kind, total->name, total->seconds);
        free(total->kind);
        free(total->name);
    }
    free(transaction->totals);
    free(transaction->uuid);
    free(transaction);
}

void *libagent_new_timer(struct transaction *transaction, const char *kind, const char *name)
{
    (void)transaction;
    struct timer *timer = calloc(1, sizeof(struct timer));
    timer->kind = strdup(kind);
    timer->name = strdup(name);
    return timer;
}

void libagent_start_timer(struct timer *timer)
{
    clock_gettime(CLOCK_MONOTONIC, &timer->started);
}

void libagent_stop_timer(struct timer *timer)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    timer->seconds += (now.tv_sec - timer->started.tv_sec) + (now.tv_nsec - timer->started.tv_nsec) / 1e9;
}

void libagent_finish_timer(struct timer *timer, struct transaction *transaction)
{
    size_t i = 0;
    while (i < transaction->total_count
           && (strcmp(transaction->totals[i].kind, timer->kind) != 0 || strcmp(transaction->totals[i].name, timer->name) != 0))
        i++;
    if (i == transaction->total_count)
    {
        transaction->totals = grow(transaction->totals, transaction->total_count, sizeof(struct total));
        transaction->total_count++;
        transaction->totals[i].kind = timer->kind;
        transaction->totals[i].name = timer->name;
        transaction->totals[i].seconds = 0;
    }
    else
    {
        free(timer->kind);
        free(timer->name);
    }
    transaction->totals[i].seconds += timer->seconds;
    free(timer);
}

/* tables */

static struct table *new_table(int is_array)
{
    struct table *table = calloc(1, sizeof(struct table));
    table->is_array = is_array;
    return table;
}

void *libagent_create_map(struct transaction *transaction, size_t map_size)
{
    (void)transaction;
    (void)map_size;
    return new_table(0);
}

void *libagent_create_array(struct transaction *transaction, size_t array_size)
{
    (void)transaction;
    (void)array_size;
    return new_table(1);
}

void libagent_drop_table(struct table *table);

static void clear_value(struct value *value)
{
    free(value->string);
    if (value->table != NULL)
        libagent_drop_table(value->table);
    memset(value, 0, sizeof *value);
}

void libagent_drop_table(struct table *table)
{
    if (table == NULL)
        return;
    for (size_t i = 0; i < table->count; i++)
    {
        free(table->entries[i].key);
        clear_value(&table->entries[i].value);
    }
    free(table->entries);
    free(table);
}

void libagent_drop_string(char *str)
{
    free(str);
}

static struct table *copy_table(const struct table *table);

static void copy_value(struct value *to, const struct value *from)
{
    *to = *from;
    if (from->string != NULL)
    {
        to->string = malloc(from->length + 1);
        memcpy(to->string, from->string, from->length + 1);
    }
    if (from->table != NULL)
        to->table = copy_table(from->table);
}

static struct table *copy_table(const struct table *table)
{
    struct table *copy = new_table(table->is_array);
    copy->entries = calloc(table->count, sizeof(struct entry));
    copy->count = table->count;
    for (size_t i = 0; i < table->count; i++)
    {
        copy->entries[i].key = table->entries[i].key ? strdup(table->entries[i].key) : NULL;
        copy_value(&copy->entries[i].value, &table->entries[i].value);
    }
    return copy;
}

/* The value under a key, or NULL when absent; with create, an absent key is added as nil. */
static struct value *find(struct table *table, const char *key, int create)
{
    for (size_t i = 0; i < table->count; i++)
    {
        if (table->entries[i].key != NULL && strcmp(table->entries[i].key, key) == 0)
            return &table->entries[i].value;
    }
    if (!create)
        return NULL;
    table->entries = grow(table->entries, table->count, sizeof(struct entry));
    memset(&table->entries[table->count], 0, sizeof(struct entry));
    table->entries[table->count].key = strdup(key);
    return &table->entries[table->count++].value;
}

/* The value at a 0-based index, or NULL when absent; with create, the array grows to hold it, with nil in between. */
static struct value *findi(struct table *table, int index, int create)
{
    if (index < 0)
        return NULL;
    if ((size_t)index >= table->count)
    {
        if (!create)
            return NULL;
        table->entries = realloc(table->entries, (index + 1) * sizeof(struct entry));
        memset(&table->entries[table->count], 0, (index + 1 - table->count) * sizeof(struct entry));
        table->count = index + 1;
    }
    return &table->entries[index].value;
}

static void store(struct value *value, int type, int boolean, double number, const void *string, size_t length, const struct table *table)
{
    struct table *copy = type == TYPE_TABLE ? copy_table(table) : NULL;
    clear_value(value);
    value->type = type;
    value->boolean = boolean;
    value->number = number;
    if (type == TYPE_STRING)
    {
        value->string = malloc(length + 1);
        memcpy(value->string, string, length);
        value->string[length] = '\0';
        value->length = length;
    }
    value->table = copy;
}

void libagent_set_nil(struct table *table, const char *key)
{
    store(find(table, key, 1), TYPE_NIL, 0, 0, NULL, 0, NULL);
}

void libagent_set_boolean(struct table *table, const char *key, int value)
{
    store(find(table, key, 1), TYPE_BOOLEAN, value != 0, 0, NULL, 0, NULL);
}

void libagent_set_number(struct table *table, const char *key, double value)
{
    store(find(table, key, 1), TYPE_NUMBER, 0, value, NULL, 0, NULL);
}

void libagent_set_string(struct table *table, const char *key, const uint8_t *value, size_t len)
{
    store(find(table, key, 1), TYPE_STRING, 0, 0, value, len, NULL);
}

void libagent_set_table(struct table *table, const char *key, const struct table *value)
{
    store(find(table, key, 1), TYPE_TABLE, 0, 0, NULL, 0, value);
}

void libagent_seti_nil(struct table *table, int index)
{
    store(findi(table, index, 1), TYPE_NIL, 0, 0, NULL, 0, NULL);
}

void libagent_seti_boolean(struct table *table, int index, int value)
{
    store(findi(table, index, 1), TYPE_BOOLEAN, value != 0, 0, NULL, 0, NULL);
}

void libagent_seti_number(struct table *table, int index, double value)
{
    store(findi(table, index, 1), TYPE_NUMBER, 0, value, NULL, 0, NULL);
}

void libagent_seti_string(struct table *table, int index, const uint8_t *value, size_t len)
{
    store(findi(table, index, 1), TYPE_STRING, 0, 0, value, len, NULL);
}

void libagent_seti_table(struct table *table, int index, const struct table *value)
{
    store(findi(table, index, 1), TYPE_TABLE, 0, 0, NULL, 0, value);
}

size_t libagent_len(struct table *table)
{
    return table->count;
}

static int type_of(const struct value *value)
{
    return value == NULL ? TYPE_NIL : value->type;
}

static int boolean_of(const struct value *value)
{
    return type_of(value) == TYPE_BOOLEAN && value->boolean;
}

static double number_of(const struct value *value)
{
    return type_of(value) == TYPE_NUMBER ? value->number : 0;
}

static char *string_of(const struct value *value)
{
    if (type_of(value) != TYPE_STRING)
        return NULL;
    char *copy = malloc(value->length + 1);
    memcpy(copy, value->string, value->length + 1);
    return copy;
}

static struct table *table_of(const struct value *value)
{
    return type_of(value) == TYPE_TABLE ? copy_table(value->table) : NULL;
}

int libagent_get_type(struct table *table, const char *key) { return type_of(find(table, key, 0)); }
int libagent_geti_type(struct table *table, int index) { return type_of(findi(table, index, 0)); }
int libagent_get_boolean(struct table *table, const char *key) { return boolean_of(find(table, key, 0)); }
int libagent_geti_boolean(struct table *table, int index) { return boolean_of(findi(table, index, 0)); }
double libagent_get_number(struct table *table, const char *key) { return number_of(find(table, key, 0)); }
double libagent_geti_number(struct table *table, int index) { return number_of(findi(table, index, 0)); }
char *libagent_get_string(struct table *table, const char *key) { return string_of(find(table, key, 0)); }
char *libagent_geti_string(struct table *table, int index) { return string_of(findi(table, index, 0)); }
void *libagent_get_table(struct table *table, const char *key) { return table_of(find(table, key, 0)); }
void *libagent_geti_table(struct table *table, int index) { return table_of(findi(table, index, 0)); }

/* debug: the table as JSON-like text */

struct text
{
    char *data;
    size_t length;
};

static void append(struct text *text, const char *format, ...)
{
    va_list args;
    va_start(args, format);
    int n = vsnprintf(NULL, 0, format, args);
    va_end(args);
    text->data = realloc(text->data, text->length + n + 1);
    va_start(args, format);
    vsnprintf(text->data + text->length, n + 1, format, args);
    va_end(args);
    text->length += n;
}

static void append_string(struct text *text, const char *string, size_t length)
{
    append(text, "\"");
    for (size_t i = 0; i < length; i++)
    {
        unsigned char c = string[i];
        if (c == '"' || c == '\\')
            append(text, "\\%c", c);
        else if (c == '\n')
            append(text, "\\n");
        else if (c < 0x20)
            append(text, "\\u%04x", c);
        else
            append(text, "%c", c);
    }
    append(text, "\"");
}

static void append_table(struct text *text, const struct table *table)
{
    append(text, table->is_array ? "[" : "{");
    for (size_t i = 0; i < table->count; i++)
    {
        const struct entry *entry = &table->entries[i];
        if (i > 0)
            append(text, ", ");
        if (entry->key != NULL)
        {
            append_string(text, entry->key, strlen(entry->key));
            append(text, ": ");
        }
        switch (entry->value.type)
        {
        case TYPE_BOOLEAN: append(text, entry->value.boolean ? "true" : "false"); break;
        case TYPE_NUMBER: append(text, "%.15g", entry->value.number); break;
        case TYPE_STRING: append_string(text, entry->value.string, entry->value.length); break;
        case TYPE_TABLE: append_table(text, entry->value.table); break;
        default: append(text, "null"); break;
        }
    }
    append(text, table->is_array ? "]" : "}");
}

char *libagent_debug(struct table *table)
{
    struct text text = { NULL, 0 };
    if (table == NULL)
        append(&text, "null");
    else
        append_table(&text, table);
    return text.data;
}

/* hooks: no rules engine here, so no hook asks for an action */

void *libagent_run_hook(struct transaction *transaction, const char *plugin, const char *hook, struct table *meta)
{
    char *text = libagent_debug(meta);
    transaction->hooks++;
    fprintf(stderr, "libagent: hook %s %s %s\n", plugin, hook, text);
    free(text);
    return NULL;
}
