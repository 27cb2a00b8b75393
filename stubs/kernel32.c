/* Stand-in for the Windows profile functions GetPrivateProfileString and
   WritePrivateProfileString (kernel32), which IniFile calls: they read and write values of INI
   text files, with section and key names matched without regard to case. */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

/* Where scan found a key's line and value, and where its section's last line ends. */
typedef struct { char *line, *line_end, *value, *value_end, *section_end; } Found;

/* The whole file as a string; empty when it cannot be read. */
static char *read_file(const char *file)
{
  FILE *f = fopen(file, "rb");
  long size = 0;
  char *text;
  if (f && fseek(f, 0, SEEK_END) == 0)
    size = ftell(f);
  text = calloc(1, size + 1);
  if (f)
  {
    rewind(f);
    size = fread(text, 1, size, f);
    fclose(f);
  }
  return text;
}

/* Moves start and end inward past blanks. */
static void trim(char **start, char **end)
{
  while (*start < *end && isspace((unsigned char)**start))
    (*start)++;
  while (*end > *start && isspace((unsigned char)(*end)[-1]))
    (*end)--;
}

/* Whether the text from start to end, blanks trimmed, is name. */
static int same_name(char *start, char *end, const char *name)
{
  trim(&start, &end);
  return (size_t)(end - start) == strlen(name) && strncasecmp(start, name, end - start) == 0;
}

static void scan(char *text, const char *section, const char *key, Found *found)
{
  int in_section = 0;
  char *line = text;
  memset(found, 0, sizeof *found);
  while (*line)
  {
    char *next = strchr(line, '\n'), *start = line, *end, *equals;
    next = next ? next + 1 : line + strlen(line);
    end = next;
    trim(&start, &end);
    if (*start == '[')
    {
      char *close = memchr(start, ']', end - start);
      in_section = close && same_name(start + 1, close, section);
    }
    else if (in_section && !found->line && (equals = memchr(start, '=', end - start))
             && same_name(start, equals, key))
    {
      found->line = line;
      found->line_end = next;
      found->value = equals + 1;
      found->value_end = end;
      trim(&found->value, &found->value_end);
    }
    if (in_section && start < end)
      found->section_end = next;
    line = next;
  }
}

int GetPrivateProfileString(const char *section, const char *key, const char *def,
                            char *buffer, int size, const char *file)
{
  char *text = read_file(file);
  const char *value = def ? def : "";
  size_t length = strlen(value);
  Found found;
  if (section && key)
  {
    scan(text, section, key, &found);
    if (found.line)
    {
      value = found.value;
      length = found.value_end - found.value;
    }
  }
  if (size <= 0)
    length = 0;
  else
  {
    if (length > (size_t)size - 1)
      length = size - 1;
    memcpy(buffer, value, length);
    buffer[length] = 0;
  }
  free(text);
  return (int)length;
}

long WritePrivateProfileString(const char *section, const char *key, const char *value,
                               const char *file)
{
  char *text, *at;
  FILE *out;
  Found found;
  if (!section || !key || !value)
    return 0;
  text = read_file(file);
  scan(text, section, key, &found);
  out = fopen(file, "w");
  if (!out)
  {
    free(text);
    return 0;
  }
  at = found.line ? found.line : found.section_end ? found.section_end : text + strlen(text);
  fwrite(text, 1, at - text, out);
  if (at > text && at[-1] != '\n')
    fputc('\n', out);
  if (!found.section_end)
    fprintf(out, "[%s]\n", section);
  fprintf(out, "%s=%s\n", key, value);
  fputs(found.line ? found.line_end : at, out);
  free(text);
  return fclose(out) == 0;
}
