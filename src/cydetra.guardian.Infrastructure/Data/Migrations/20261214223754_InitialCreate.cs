/*
 * Creates the database schema for watched folders, rules with their condition groups, conditions
 * and actions, execution history, per-rule runtime state, archive workspaces and settings; Down
 * removes it again. Up creates the tables without foreign keys first, then each dependent table
 * after its principal, then the indexes; Down drops dependents before the tables they reference.
 * Ids are Guids stored as TEXT, flags are INTEGER, and timestamps are 64-bit INTEGER values,
 * nullable where the moment may not have happened yet. Enum-like columns such as Status,
 * TriggerType, ActionType and ConditionType hold integers, so stored rows depend on the numeric
 * values of those enums.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace cydetra.guardian.Infrastructure.Data.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Key-value settings. The unique index on Key created below allows one row per key,
            // and Value is limited to 4000 characters.
            migrationBuilder.CreateTable(
                name: "AppSettings",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Key = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    Value = table.Column<string>(type: "TEXT", maxLength: 4000, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AppSettings", x => x.Id);
                });

            // Has no foreign key, so its rows are independent of rules and folders. CleanedUpUtc
            // stays null until a cleanup time is written.
            migrationBuilder.CreateTable(
                name: "ArchiveWorkspaces",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ArchivePath = table.Column<string>(type: "TEXT", maxLength: 1024, nullable: false),
                    WorkspacePath = table.Column<string>(type: "TEXT", maxLength: 1024, nullable: false),
                    CreatedUtc = table.Column<long>(type: "INTEGER", nullable: false),
                    CleanedUpUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    Mode = table.Column<string>(type: "TEXT", maxLength: 120, nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ArchiveWorkspaces", x => x.Id);
                });

            // One row per run. MonitoredFolderId and RuleDefinitionId are nullable and have no
            // foreign key, so deleting a folder or rule leaves its job rows and their stored ids
            // in place. ErrorMessage has no length limit.
            migrationBuilder.CreateTable(
                name: "ExecutionJobs",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    MonitoredFolderId = table.Column<Guid>(type: "TEXT", nullable: true),
                    RuleDefinitionId = table.Column<Guid>(type: "TEXT", nullable: true),
                    TriggerSource = table.Column<int>(type: "INTEGER", nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    ErrorMessage = table.Column<string>(type: "TEXT", nullable: true),
                    StartedUtc = table.Column<long>(type: "INTEGER", nullable: false),
                    FinishedUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    DurationMs = table.Column<long>(type: "INTEGER", nullable: false),
                    AffectedItemCount = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ExecutionJobs", x => x.Id);
                });

            // Watched folders, with a path of up to 1024 characters, optional include and exclude
            // patterns, and the IncludeSubfolders flag that RuleSanityAnalyzer uses to decide
            // whether a target below the folder counts as inside.
            migrationBuilder.CreateTable(
                name: "MonitoredFolders",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    DisplayName = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    PhysicalPath = table.Column<string>(type: "TEXT", maxLength: 1024, nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    MonitoringMode = table.Column<int>(type: "INTEGER", nullable: false),
                    SourceKind = table.Column<int>(type: "INTEGER", nullable: false),
                    IncludePattern = table.Column<string>(type: "TEXT", maxLength: 1024, nullable: true),
                    ExcludePattern = table.Column<string>(type: "TEXT", maxLength: 1024, nullable: true),
                    IncludeSubfolders = table.Column<bool>(type: "INTEGER", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedUtc = table.Column<long>(type: "INTEGER", nullable: false),
                    LastScanUtc = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MonitoredFolders", x => x.Id);
                });

            // Per-item results of a job; the cascade deletes them together with their
            // ExecutionJobs row. Details is required, so code writing it must supply at least an
            // empty string.
            migrationBuilder.CreateTable(
                name: "ExecutionItems",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ExecutionJobId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Path = table.Column<string>(type: "TEXT", maxLength: 1024, nullable: false),
                    RuleName = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    Matched = table.Column<bool>(type: "INTEGER", nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    Details = table.Column<string>(type: "TEXT", maxLength: 4000, nullable: false),
                    TimestampUtc = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ExecutionItems", x => x.Id);
                    table.ForeignKey(
                        name: "FK_ExecutionItems_ExecutionJobs_ExecutionJobId",
                        column: x => x.ExecutionJobId,
                        principalTable: "ExecutionJobs",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Every rule belongs to exactly one folder and is deleted with it. TriggerConfig is
            // required text of at most 4000 characters.
            migrationBuilder.CreateTable(
                name: "RuleDefinitions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    MonitoredFolderId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    Priority = table.Column<int>(type: "INTEGER", nullable: false),
                    StopProcessingOnMatch = table.Column<bool>(type: "INTEGER", nullable: false),
                    TriggerType = table.Column<int>(type: "INTEGER", nullable: false),
                    TriggerConfig = table.Column<string>(type: "TEXT", maxLength: 4000, nullable: false),
                    Notes = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RuleDefinitions", x => x.Id);
                    table.ForeignKey(
                        name: "FK_RuleDefinitions_MonitoredFolders_MonitoredFolderId",
                        column: x => x.MonitoredFolderId,
                        principalTable: "MonitoredFolders",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // SortOrder is a plain integer with no unique constraint, so two actions of one rule
            // may share a value. ConfigurationJson holds the per-action settings as text of at
            // most 4000 characters and is deleted with its rule.
            migrationBuilder.CreateTable(
                name: "RuleActions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    RuleDefinitionId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ActionType = table.Column<int>(type: "INTEGER", nullable: false),
                    SortOrder = table.Column<int>(type: "INTEGER", nullable: false),
                    ConfigurationJson = table.Column<string>(type: "TEXT", maxLength: 4000, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RuleActions", x => x.Id);
                    table.ForeignKey(
                        name: "FK_RuleActions_RuleDefinitions_RuleDefinitionId",
                        column: x => x.RuleDefinitionId,
                        principalTable: "RuleDefinitions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Groups form a tree inside one rule through the self-referencing ParentGroupId, which
            // is null for root groups.
            migrationBuilder.CreateTable(
                name: "RuleConditionGroups",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    RuleDefinitionId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ParentGroupId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Name = table.Column<string>(type: "TEXT", maxLength: 120, nullable: false),
                    GroupRole = table.Column<int>(type: "INTEGER", nullable: false),
                    GroupOperator = table.Column<int>(type: "INTEGER", nullable: false),
                    SortOrder = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RuleConditionGroups", x => x.Id);
                    // Restrict refuses to delete a group while child groups still reference it, so
                    // children must be removed first.
                    table.ForeignKey(
                        name: "FK_RuleConditionGroups_RuleConditionGroups_ParentGroupId",
                        column: x => x.ParentGroupId,
                        principalTable: "RuleConditionGroups",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Deleting the rule cascades to its groups.
                    table.ForeignKey(
                        name: "FK_RuleConditionGroups_RuleDefinitions_RuleDefinitionId",
                        column: x => x.RuleDefinitionId,
                        principalTable: "RuleDefinitions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Both the folder and the rule links cascade. The unique index at the end allows at
            // most one state row per rule.
            migrationBuilder.CreateTable(
                name: "RuleRuntimeStates",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    MonitoredFolderId = table.Column<Guid>(type: "TEXT", nullable: false),
                    RuleDefinitionId = table.Column<Guid>(type: "TEXT", nullable: false),
                    LastTriggeredUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    LastCompletedUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    LastOutcome = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RuleRuntimeStates", x => x.Id);
                    table.ForeignKey(
                        name: "FK_RuleRuntimeStates_MonitoredFolders_MonitoredFolderId",
                        column: x => x.MonitoredFolderId,
                        principalTable: "MonitoredFolders",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_RuleRuntimeStates_RuleDefinitions_RuleDefinitionId",
                        column: x => x.RuleDefinitionId,
                        principalTable: "RuleDefinitions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Created last because it references RuleConditionGroups. Value and SecondaryValue are
            // optional, up to 2000 characters each, and IgnoreCase is a required flag.
            migrationBuilder.CreateTable(
                name: "RuleConditions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    RuleConditionGroupId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ConditionType = table.Column<int>(type: "INTEGER", nullable: false),
                    Operator = table.Column<int>(type: "INTEGER", nullable: false),
                    Value = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    SecondaryValue = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    IgnoreCase = table.Column<bool>(type: "INTEGER", nullable: false),
                    SortOrder = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RuleConditions", x => x.Id);
                    table.ForeignKey(
                        name: "FK_RuleConditions_RuleConditionGroups_RuleConditionGroupId",
                        column: x => x.RuleConditionGroupId,
                        principalTable: "RuleConditionGroups",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Unique, so inserting a second setting with an existing Key fails.
            migrationBuilder.CreateIndex(
                name: "IX_AppSettings_Key",
                table: "AppSettings",
                column: "Key",
                unique: true);

            // Each foreign-key column gets its own non-unique index, so lookups by parent row and
            // the checks made on delete do not scan the whole table.
            migrationBuilder.CreateIndex(
                name: "IX_ExecutionItems_ExecutionJobId",
                table: "ExecutionItems",
                column: "ExecutionJobId");

            migrationBuilder.CreateIndex(
                name: "IX_RuleActions_RuleDefinitionId",
                table: "RuleActions",
                column: "RuleDefinitionId");

            migrationBuilder.CreateIndex(
                name: "IX_RuleConditionGroups_ParentGroupId",
                table: "RuleConditionGroups",
                column: "ParentGroupId");

            migrationBuilder.CreateIndex(
                name: "IX_RuleConditionGroups_RuleDefinitionId",
                table: "RuleConditionGroups",
                column: "RuleDefinitionId");

            migrationBuilder.CreateIndex(
                name: "IX_RuleConditions_RuleConditionGroupId",
                table: "RuleConditions",
                column: "RuleConditionGroupId");

            migrationBuilder.CreateIndex(
                name: "IX_RuleDefinitions_MonitoredFolderId",
                table: "RuleDefinitions",
                column: "MonitoredFolderId");

            migrationBuilder.CreateIndex(
                name: "IX_RuleRuntimeStates_MonitoredFolderId",
                table: "RuleRuntimeStates",
                column: "MonitoredFolderId");

            // Unique on RuleDefinitionId, so a second runtime state for the same rule is rejected.
            migrationBuilder.CreateIndex(
                name: "IX_RuleRuntimeStates_RuleDefinitionId",
                table: "RuleRuntimeStates",
                column: "RuleDefinitionId",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Tables that nothing references go first, then each dependent before its principal,
            // the reverse of the order Up needed.
            migrationBuilder.DropTable(
                name: "AppSettings");

            migrationBuilder.DropTable(
                name: "ArchiveWorkspaces");

            // ExecutionItems is dropped before ExecutionJobs, which it references.
            migrationBuilder.DropTable(
                name: "ExecutionItems");

            migrationBuilder.DropTable(
                name: "RuleActions");

            // Conditions reference groups, so they go before RuleConditionGroups.
            migrationBuilder.DropTable(
                name: "RuleConditions");

            migrationBuilder.DropTable(
                name: "RuleRuntimeStates");

            migrationBuilder.DropTable(
                name: "ExecutionJobs");

            // Groups reference both RuleDefinitions and themselves, so they go after conditions,
            // actions and runtime states, and before rules.
            migrationBuilder.DropTable(
                name: "RuleConditionGroups");

            migrationBuilder.DropTable(
                name: "RuleDefinitions");

            // Dropped last because rules and runtime states referenced it.
            migrationBuilder.DropTable(
                name: "MonitoredFolders");
        }
    }
}
