/*
 * Data shapes for merge reporting: each change holds kind, ids, action and before/after text,
 * gathered in a report with a generated id and timestamp.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Microsoft.Data.Sqlite;
namespace SalesAssistant.Core;
public sealed record MergeChange(string Kind,string Id,string ContactId,string Action,string Before,string After);
public sealed class MergeReport{public string Id{get;set;}=Guid.NewGuid().ToString("N");public string Source{get;set;}="";public DateTimeOffset When{get;set;}=DateTimeOffset.Now;public List<MergeChange> Changes{get;set;}=new();}
