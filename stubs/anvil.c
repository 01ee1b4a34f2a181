/* Stand-in for the native `anvil` library, written for this project's tests and example: the real
 * library can't be had here. It parses the document format described in README.md and exports the
 * eight structs of function pointers that src/Anvil..cs reads, in the order of its ...Raw structs. */
#include <setjmp.h>
#include <stdarg.h>
#include <stdbool.h>
#include <stddef.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

enum { OK = 0, INCLUDE = 3, SYNTAX = 4 };  /* AnvilErrorCode */
enum { T_NULL, T_BOOL, T_NUMERIC, T_STRING, T_BLOB, T_IDENTIFIER, T_ARRAY, T_TUPLE, T_OBJECT };

typedef struct { void **items; size_t count, cap; } List;
/* Attributes and statements both start with their key, so one lookup serves both. */
typedef struct { char *key, *value; } Attr;
typedef struct Val { int type; char *text; List items; } Val;  /* items: Val* or, in an object, Stmt* */
typedef struct { char *name; List attrs; Val *value; } Stmt;
typedef struct { int category; char message[512]; size_t line, column; } Err;
typedef struct Block { struct Block *next; max_align_t data[]; } Block;
/* Everything a document parsed lives in its blocks; included documents are shared by count. */
typedef struct Doc { int refs; Block *blocks; List attrs, stmts, includes; Val *fragment; bool failed; Err error; } Doc;
typedef struct { List *list; size_t pos; } Iter;
typedef struct { const char *s; size_t line, col; } Pos;
typedef struct { Doc *doc; Pos at; const char *end, *dir; jmp_buf jmp; } Parser;

static Doc *load_file(const char *path);
static void dispose(Doc *d);

static void *alloc(Parser *p, size_t n)
{
    Block *b = calloc(1, sizeof *b + n);
    if (!b) abort();
    b->next = p->doc->blocks;
    p->doc->blocks = b;
    return b->data;
}

static void push(Parser *p, List *l, void *item)
{
    if (l->count == l->cap) {
        void **grown = alloc(p, (l->cap = l->cap ? l->cap * 2 : 4) * sizeof *grown);
        if (l->count) memcpy(grown, l->items, l->count * sizeof *grown);
        l->items = grown;
    }
    l->items[l->count++] = item;
}

static char *dup(Parser *p, const char *s, size_t n)
{
    char *out = alloc(p, n + 1);
    memcpy(out, s, n);
    return out;
}

/* ------------------------------------------------------------------ scanning */

static bool is_word(int c, bool first)
{
    return c >= 0x80 || (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || c == '_' || c == '.'
        || (!first && ((c >= '0' && c <= '9') || c == '-'));
}

static bool is_digit(int c) { return c >= '0' && c <= '9'; }

/* Columns count characters, so UTF-8 continuation bytes don't move them. */
static void advance(Parser *p)
{
    unsigned char c = *p->at.s++;
    if (c == '\n') { p->at.line++; p->at.col = 1; }
    else if ((c & 0xC0) != 0x80) p->at.col++;
}

/* Skips blanks and comments, then gives the next byte, or -1 at the end. */
static int cur(Parser *p)
{
    for (;;) {
        while (p->at.s < p->end && strchr(" \t\r\n", *p->at.s)) advance(p);
        if (p->at.s >= p->end || *p->at.s != '#') break;
        while (p->at.s < p->end && *p->at.s != '\n') advance(p);
    }
    return p->at.s < p->end ? (unsigned char)*p->at.s : -1;
}

static _Noreturn void fail(Parser *p, int category, Pos at, const char *fmt, ...)
{
    va_list ap;
    va_start(ap, fmt);
    vsnprintf(p->doc->error.message, sizeof p->doc->error.message, fmt, ap);
    va_end(ap);
    p->doc->error.category = category;
    p->doc->error.line = at.line;
    p->doc->error.column = at.col;
    p->doc->failed = true;
    longjmp(p->jmp, 1);
}

/* Names what stands at the current position: a whole word, one character, or the end. */
static _Noreturn void expected(Parser *p, const char *what)
{
    if (p->at.s >= p->end) fail(p, SYNTAX, p->at, "expected %s but found end of input", what);
    int n = 1;
    while (is_word((unsigned char)*p->at.s, true) && p->at.s + n < p->end && n < 40
           && is_word((unsigned char)p->at.s[n], false)) n++;
    fail(p, SYNTAX, p->at, "expected %s but found '%.*s'", what, n, p->at.s);
}

static void expect(Parser *p, char c)
{
    char what[4] = { '\'', c, '\'', 0 };
    if (cur(p) != (unsigned char)c) expected(p, what);
    advance(p);
}

static char *word(Parser *p)
{
    const char *start = p->at.s;
    while (p->at.s < p->end && is_word((unsigned char)*p->at.s, p->at.s == start)) advance(p);
    return dup(p, start, p->at.s - start);
}

static void digits(Parser *p)
{
    if (p->at.s >= p->end || !is_digit(*p->at.s)) expected(p, "a digit");
    while (p->at.s < p->end && is_digit(*p->at.s)) advance(p);
}

/* A number is kept as written: optional '-', digits, optional fraction and exponent. */
static char *number(Parser *p)
{
    const char *start = p->at.s;
    if (*p->at.s == '-') advance(p);
    digits(p);
    if (p->at.s < p->end && *p->at.s == '.') { advance(p); digits(p); }
    if (p->at.s < p->end && (*p->at.s == 'e' || *p->at.s == 'E')) {
        advance(p);
        if (p->at.s < p->end && (*p->at.s == '+' || *p->at.s == '-')) advance(p);
        digits(p);
    }
    return dup(p, start, p->at.s - start);
}

static char *quoted(Parser *p)
{
    if (cur(p) != '"') expected(p, "a string");
    advance(p);
    const char *q = p->at.s;
    while (q < p->end && *q != '"') q += *q == '\\' ? 2 : 1;
    char *out = alloc(p, q - p->at.s + 1), *o = out;
    while (p->at.s < p->end && *p->at.s != '"') {
        char c = *p->at.s;
        if (c == '\\') {
            advance(p);
            c = p->at.s >= p->end ? 0 : *p->at.s == 'n' ? '\n' : *p->at.s == 't' ? '\t'
              : *p->at.s == '"' || *p->at.s == '\\' ? *p->at.s : 0;
            if (!c) expected(p, "an escape (\\\" \\\\ \\n \\t)");
        }
        *o++ = c;
        advance(p);
    }
    if (p->at.s >= p->end) expected(p, "'\"'");
    advance(p);
    return out;
}

/* ------------------------------------------------------------------ grammar */

static Stmt *statement(Parser *p);

static void attributes(Parser *p, List *out)
{
    advance(p);
    expect(p, '[');
    do {
        Attr *a = alloc(p, sizeof *a);
        if (!is_word(cur(p), true)) expected(p, "an attribute key");
        a->key = word(p);
        if (cur(p) == '=') {
            advance(p);
            int c = cur(p);
            if (c == '"') a->value = quoted(p);
            else if (c == '-' || is_digit(c)) a->value = number(p);
            else if (is_word(c, true)) a->value = word(p);
            else expected(p, "an attribute value");
        }
        push(p, out, a);
    } while (cur(p) == ',' && (advance(p), true));
    expect(p, ']');
}

static Val *value(Parser *p)
{
    int c = cur(p);
    Val *v = alloc(p, sizeof *v);
    if (c == '"') { v->type = T_STRING; v->text = quoted(p); }
    else if (c == '<') {
        advance(p);
        const char *start = p->at.s;
        while (p->at.s < p->end && *p->at.s != '>') advance(p);
        if (p->at.s >= p->end) expected(p, "'>'");
        v->type = T_BLOB;
        v->text = dup(p, start, p->at.s - start);
        advance(p);
    }
    else if (c == '[' || c == '(') {
        char close = c == '[' ? ']' : ')';
        v->type = c == '[' ? T_ARRAY : T_TUPLE;
        advance(p);
        if (cur(p) != close)
            do push(p, &v->items, value(p)); while (cur(p) == ',' && (advance(p), true));
        expect(p, close);
    }
    else if (c == '{') {
        v->type = T_OBJECT;
        advance(p);
        while (cur(p) != '}' && cur(p) != -1) push(p, &v->items, statement(p));
        expect(p, '}');
    }
    else if (c == '-' || is_digit(c)) { v->type = T_NUMERIC; v->text = number(p); }
    else if (is_word(c, true)) {
        v->text = word(p);
        v->type = !strcmp(v->text, "null") ? T_NULL
                : !strcmp(v->text, "true") || !strcmp(v->text, "false") ? T_BOOL : T_IDENTIFIER;
    }
    else expected(p, "a value");
    return v;
}

static Stmt *statement(Parser *p)
{
    Stmt *st = alloc(p, sizeof *st);
    if (!is_word(cur(p), true)) expected(p, "a statement name");
    st->name = word(p);
    if (cur(p) == '@') attributes(p, &st->attrs);
    expect(p, '=');
    st->value = value(p);
    expect(p, ';');
    return st;
}

/* The included file is read relative to the including file's folder, and must itself be sound. */
static void include(Parser *p, Pos where)
{
    char *path = quoted(p);
    expect(p, ';');
    char *full = alloc(p, strlen(p->dir) + strlen(path) + 2);
    sprintf(full, "%s%s%s", path[0] == '/' ? "" : p->dir, path[0] == '/' ? "" : "/", path);
    Doc *inc = load_file(full);
    if (!inc) fail(p, INCLUDE, where, "cannot read include \"%s\"", path);
    if (inc->failed) {
        Err e = inc->error;
        dispose(inc);
        fail(p, INCLUDE, where, "include \"%s\" has errors: %s (%zu:%zu)", path, e.message, e.line, e.column);
    }
    push(p, &p->doc->includes, inc);
}

static Doc *parse(const char *src, size_t len, const char *dir, bool fragment)
{
    Doc *d = calloc(1, sizeof *d);
    if (!d) abort();
    d->refs = 1;
    Parser p = { .doc = d, .at = { src, 1, 1 }, .end = src + len, .dir = dir };
    if (setjmp(p.jmp)) return d;
    if (fragment) {
        d->fragment = value(&p);
        if (cur(&p) != -1) expected(&p, "end of input");
        return d;
    }
    if (cur(&p) == '@') attributes(&p, &d->attrs);
    while (cur(&p) != -1) {
        Pos mark = p.at;
        if (is_word(cur(&p), true) && !strcmp(word(&p), "include") && cur(&p) == '"') { include(&p, mark); continue; }
        p.at = mark;
        push(&p, &d->stmts, statement(&p));
    }
    return d;
}

static Doc *load_file(const char *path)
{
    FILE *f = fopen(path, "rb");
    if (!f) return NULL;
    size_t len = 0, cap = 4096, n;
    char *buf = malloc(cap);
    while (buf && (n = fread(buf + len, 1, cap - len, f)) > 0)
        if ((len += n) == cap) buf = realloc(buf, cap *= 2);
    bool bad = !buf || ferror(f);
    fclose(f);
    if (bad) { free(buf); return NULL; }
    const char *slash = strrchr(path, '/');
    char *dir = slash ? strndup(path, slash == path ? 1 : slash - path) : strdup(".");
    Doc *d = parse(buf, len, dir, false);
    free(buf);
    free(dir);
    return d;
}

/* ------------------------------------------------------------------ exports */

static void dispose(Doc *d)
{
    if (!d || --d->refs > 0) return;
    for (size_t i = 0; i < d->includes.count; i++) dispose(d->includes.items[i]);
    for (Block *b = d->blocks, *next; b; b = next) { next = b->next; free(b); }
    free(d);
}

static size_t copy_text(const char *s, char *buf, size_t buflen)
{
    size_t n = s ? strlen(s) : 0;
    if (buf && buflen) {
        size_t m = n < buflen - 1 ? n : buflen - 1;
        if (m) memcpy(buf, s, m);
        buf[m] = 0;
    }
    return n;
}

static void *at(const List *l, size_t i) { return i < l->count ? l->items[i] : NULL; }

static void *find(const List *l, const char *key)
{
    for (size_t i = 0; i < l->count; i++)
        if (!strcmp(*(char **)l->items[i], key)) return l->items[i];
    return NULL;
}

static Iter *iterate(List *l)
{
    Iter *it = malloc(sizeof *it);
    if (it) { it->list = l; it->pos = 0; }
    return it;
}

static bool iter_next(Iter *it, void **out)
{
    if (it->pos >= it->list->count) return false;
    *out = it->list->items[it->pos++];
    return true;
}

/* A document handed out here gets a wrapper of its own, which disposes it; the count keeps it alive. */
static bool doc_iter_next(Iter *it, Doc **out)
{
    if (!iter_next(it, (void **)out)) return false;
    (*out)->refs++;
    return true;
}

static Doc *anvil_load_buffer(const char *src, size_t len) { return parse(src, len, ".", false); }
static bool anvil_has_errors(const Doc *d) { return d->failed; }
static int anvil_get_error(const Doc *d) { return d->failed ? d->error.category : OK; }
static const char *anvil_get_version(void) { return "0.1.0-stub"; }
static Doc *anvil_parse_value_fragment(const char *src, size_t len) { return parse(src, len, ".", true); }

const struct {
    Doc *(*load)(const char *);
    Doc *(*load_buffer)(const char *, size_t);
    void (*dispose)(Doc *);
    bool (*has_errors)(const Doc *);
    int (*get_error)(const Doc *);
    const char *(*get_version)(void);
    Doc *(*parse_value_fragment)(const char *, size_t);
} Anvil = { load_file, anvil_load_buffer, dispose, anvil_has_errors, anvil_get_error, anvil_get_version,
            anvil_parse_value_fragment };

static size_t doc_attribute_count(Doc *d) { return d->attrs.count; }
static Attr *doc_attribute(Doc *d, size_t i) { return at(&d->attrs, i); }
static Attr *doc_find_attribute(Doc *d, const char *key) { return find(&d->attrs, key); }
static Stmt *doc_find_statement(Doc *d, const char *name) { return find(&d->stmts, name); }
static Val *doc_fragment_value(Doc *d) { return d->fragment; }
static Iter *doc_statements(Doc *d) { return iterate(&d->stmts); }
static Iter *doc_includes(Doc *d) { return iterate(&d->includes); }
static Err *doc_error(Doc *d) { return d->failed ? &d->error : NULL; }

const struct {
    size_t (*get_attribute_count)(Doc *);
    Attr *(*get_attribute)(Doc *, size_t);
    Attr *(*find_attribute)(Doc *, const char *);
    Stmt *(*find_statement)(Doc *, const char *);
    Val *(*get_fragment_value)(Doc *);
    Iter *(*get_statements)(Doc *);
    Iter *(*get_includes)(Doc *);
    Err *(*get_error)(Doc *);
} Document = { doc_attribute_count, doc_attribute, doc_find_attribute, doc_find_statement, doc_fragment_value,
               doc_statements, doc_includes, doc_error };

static Val *stmt_value(Stmt *s) { return s->value; }
static size_t stmt_name(Stmt *s, char *buf, size_t len) { return copy_text(s->name, buf, len); }
static size_t stmt_attribute_count(Stmt *s) { return s->attrs.count; }
static Attr *stmt_attribute(Stmt *s, size_t i) { return at(&s->attrs, i); }
static Attr *stmt_find_attribute(Stmt *s, const char *key) { return find(&s->attrs, key); }

const struct {
    Val *(*get_value)(Stmt *);
    size_t (*get_name)(Stmt *, char *, size_t);
    size_t (*get_attribute_count)(Stmt *);
    Attr *(*get_attribute)(Stmt *, size_t);
    Attr *(*find_attribute)(Stmt *, const char *);
} Statement = { stmt_value, stmt_name, stmt_attribute_count, stmt_attribute, stmt_find_attribute };

static bool is_list(const Val *v) { return v->type == T_ARRAY || v->type == T_TUPLE; }
static int val_type(Val *v) { return v->type; }
static size_t val_text(Val *v, char *buf, size_t len) { return copy_text(v->text, buf, len); }
static size_t val_count(Val *v) { return is_list(v) || v->type == T_OBJECT ? v->items.count : 0; }
static Val *val_element(Val *v, size_t i) { return is_list(v) ? at(&v->items, i) : NULL; }
static Stmt *val_statement(Val *v, size_t i) { return v->type == T_OBJECT ? at(&v->items, i) : NULL; }
static Stmt *val_find_statement(Val *v, const char *name) { return v->type == T_OBJECT ? find(&v->items, name) : NULL; }

const struct {
    int (*get_type)(Val *);
    size_t (*get_text)(Val *, char *, size_t);
    size_t (*get_count)(Val *);
    Val *(*get_element)(Val *, size_t);
    Stmt *(*get_statement)(Val *, size_t);
    Stmt *(*find_statement)(Val *, const char *);
} Value = { val_type, val_text, val_count, val_element, val_statement, val_find_statement };

static size_t attr_key(Attr *a, char *buf, size_t len) { return copy_text(a->key, buf, len); }
static size_t attr_value(Attr *a, char *buf, size_t len) { return copy_text(a->value, buf, len); }

const struct {
    size_t (*get_key)(Attr *, char *, size_t);
    size_t (*get_value)(Attr *, char *, size_t);
} Attribute = { attr_key, attr_value };

static int err_category(Err *e) { return e->category; }
static size_t err_message(Err *e, char *buf, size_t len) { return copy_text(e->message, buf, len); }
static size_t err_line(Err *e) { return e->line; }
static size_t err_column(Err *e) { return e->column; }

const struct {
    int (*get_category)(Err *);
    size_t (*get_message)(Err *, char *, size_t);
    size_t (*get_line)(Err *);
    size_t (*get_column)(Err *);
} Error = { err_category, err_message, err_line, err_column };

const struct {
    bool (*next)(Iter *, void **);
    void (*dispose)(void *);
} StatementIterator = { iter_next, free };

const struct {
    bool (*next)(Iter *, Doc **);
    void (*dispose)(void *);
} DocumentIterator = { doc_iter_next, free };
