-- SelraNia database (PostgreSQL): the tables the distribution service reads and writes.
create table if not exists settings (
    section varchar(100) not null, name varchar(100) not null, value text,
    primary key (section, name));

create table if not exists principals (
    principal_id bigint primary key, principal_type int not null default 0, user_type int not null default 0,
    name text, email text, notification_email text, interface varchar(10) default 'en-US', job_title text,
    mailbox_uri text, mail_nickname text, exchange_address text, work_offline boolean not null default false,
    has_web_access boolean not null default false, is_web_client boolean not null default false, authentication int not null default 0,
    sub_domain_id bigint not null default 0, is_virtual boolean not null default false, login_name text,
    last_activity timestamp default now(), monitor_status varchar(20) default 'Offline');

create table if not exists delegates (
    principal_id bigint not null, delegate_id bigint not null, notification_email text, notification_options int not null default 0,
    primary key (principal_id, delegate_id));

create table if not exists distribution_queue (
    entry_id serial primary key, service_id int not null, entity_id bigint not null, principal_id bigint not null default 0,
    entity_type int not null, event_type int not null default 0, previous_status int not null default 0, extended_properties text,
    event_timestamp bigint not null default 0, mode int not null default 0, principals_to_send bigint[], custom_field_to_send bigint not null default 0,
    handled_by int, retries int not null default 0, next_try timestamp, created_on timestamp not null default now());

create table if not exists staging_queue (
    queue_id serial primary key, service_id int not null, entity_id bigint not null, principal_id bigint not null default 0,
    entity_type int not null, event_type int not null default 0, previous_status int not null default 0, extended_properties text,
    event_timestamp bigint not null default 0, mode int not null default 0, principals_to_send bigint[], custom_field_to_send bigint not null default 0);

create table if not exists reminders (
    reminder_id serial primary key, entity_id bigint not null, principal_id bigint not null default 0, entity_type int not null,
    event_type int not null default 0, principals_to_send bigint[], custom_field_to_send bigint not null default 0,
    remind_at timestamp not null, sent boolean not null default false);

create table if not exists docs (
    doc_id bigint primary key, doc_type int not null, subject text, description_html text, status int not null default 0,
    priority int not null default 1, mail_option int not null default 1, custom_template_id bigint not null default 0,
    created_by bigint not null, create_by_delegate bigint, modified_by bigint, from_principal bigint, timestamp bigint not null default 0,
    delegate_privacy int not null default 0, is_draft boolean not null default false, is_auto_inserted boolean not null default false,
    reference text, parent_ids bigint[], created_on timestamp default now(), due_date timestamp);

create table if not exists doc_rights (
    doc_id bigint not null, principal_id bigint not null, access_right int not null, user_status int not null default 0,
    folder_id bigint not null default 1, primary key (doc_id, principal_id));

create table if not exists doc_custom_fields (
    doc_id bigint not null, field_id bigint not null, principal_id bigint not null default 0, string_value text,
    field_name text not null, field_display_string text, field_usage int not null default 0, field_data_type int not null default 0,
    primary key (doc_id, field_id));

create table if not exists attachments (
    attach_id bigint primary key, doc_id bigint not null, name text not null, attach_type int not null default 0, data bytea);

create table if not exists attachment_permissions (attach_id bigint not null, principal_id bigint not null);

create table if not exists activities (
    activity_id bigint primary key, doc_id bigint not null, transaction_id bigint, principal_id bigint, text text);

create table if not exists templates (
    template_id bigint primary key, name text not null, doc_type int not null default 2, created_by bigint not null default 0,
    is_correspondence boolean not null default false, state_machine_id int not null default 0, timestamp bigint not null default 0,
    disable_sub_items_notifications boolean not null default false);

create table if not exists template_fields (
    template_id bigint not null, field_id bigint not null, position int not null default 0, enabled boolean not null default true,
    required boolean not null default false, usage int not null default 0, data_type int not null default 0, extra text,
    default_value text, properties text, primary key (template_id, field_id));

create table if not exists template_favorites (template_id bigint not null, principal_id bigint not null, primary key (template_id, principal_id));

create table if not exists template_attachments (
    attach_id bigint primary key, template_id bigint not null, attach_type int not null, name text not null, data bytea);

create table if not exists template_rules (
    template_id bigint not null, action varchar(20) not null, field_id bigint not null, condition_field_id bigint not null, condition_value text);

create table if not exists exchange_servers (address text primary key, forms_based_auth boolean not null default false);

create table if not exists user_transfers (
    transfer_id serial primary key, from_principal bigint not null, to_principal bigint not null, done boolean not null default false);

create table if not exists feature_usage (
    usage_id serial primary key, feature_code int not null, entity_id bigint not null default 0, details text, created_on timestamp not null default now());

create table if not exists polling_queue (polling_id serial primary key, principal_id bigint, created_on timestamp not null default now());

create table if not exists session_tokens (token varchar(64) primary key, principal_id bigint, expires_on timestamp not null);

-- Quartz.NET 3.13.1 ADO job store tables (PostgreSQLDelegate, prefix QRTZ_); times are DateTimeOffset.UtcTicks.

CREATE TABLE IF NOT EXISTS qrtz_job_details (
    sched_name        text         NOT NULL,
    job_name          text         NOT NULL,
    job_group         text         NOT NULL,
    description       text         NULL,
    job_class_name    text         NOT NULL,
    is_durable        boolean      NOT NULL,
    is_nonconcurrent  boolean      NOT NULL,
    is_update_data    boolean      NOT NULL,
    requests_recovery boolean      NOT NULL,
    job_data          bytea        NULL,
    PRIMARY KEY (sched_name, job_name, job_group)
);

CREATE TABLE IF NOT EXISTS qrtz_triggers (
    sched_name     text         NOT NULL,
    trigger_name   text         NOT NULL,
    trigger_group  text         NOT NULL,
    job_name       text         NOT NULL,
    job_group      text         NOT NULL,
    description    text         NULL,
    next_fire_time bigint       NULL,
    prev_fire_time bigint       NULL,
    priority       integer      NULL,
    trigger_state  text         NOT NULL,
    trigger_type   text         NOT NULL,
    start_time     bigint       NOT NULL,
    end_time       bigint       NULL,
    calendar_name  text         NULL,
    misfire_instr  integer      NULL,
    job_data       bytea        NULL,
    PRIMARY KEY (sched_name, trigger_name, trigger_group),
    FOREIGN KEY (sched_name, job_name, job_group)
        REFERENCES qrtz_job_details (sched_name, job_name, job_group)
);

CREATE TABLE IF NOT EXISTS qrtz_simple_triggers (
    sched_name      text         NOT NULL,
    trigger_name    text         NOT NULL,
    trigger_group   text         NOT NULL,
    repeat_count    bigint       NOT NULL,
    repeat_interval bigint       NOT NULL,
    times_triggered bigint       NOT NULL,
    PRIMARY KEY (sched_name, trigger_name, trigger_group),
    FOREIGN KEY (sched_name, trigger_name, trigger_group)
        REFERENCES qrtz_triggers (sched_name, trigger_name, trigger_group) ON DELETE CASCADE
);

CREATE TABLE IF NOT EXISTS qrtz_simprop_triggers (
    sched_name    text           NOT NULL,
    trigger_name  text           NOT NULL,
    trigger_group text           NOT NULL,
    str_prop_1    text           NULL,
    str_prop_2    text           NULL,
    str_prop_3    text           NULL,
    int_prop_1    integer        NULL,
    int_prop_2    integer        NULL,
    long_prop_1   bigint         NULL,
    long_prop_2   bigint         NULL,
    dec_prop_1    numeric        NULL,
    dec_prop_2    numeric        NULL,
    bool_prop_1   boolean        NULL,
    bool_prop_2   boolean        NULL,
    time_zone_id  text           NULL,
    PRIMARY KEY (sched_name, trigger_name, trigger_group),
    FOREIGN KEY (sched_name, trigger_name, trigger_group)
        REFERENCES qrtz_triggers (sched_name, trigger_name, trigger_group) ON DELETE CASCADE
);

CREATE TABLE IF NOT EXISTS qrtz_cron_triggers (
    sched_name      text         NOT NULL,
    trigger_name    text         NOT NULL,
    trigger_group   text         NOT NULL,
    cron_expression text         NOT NULL,
    time_zone_id    text         NULL,
    PRIMARY KEY (sched_name, trigger_name, trigger_group),
    FOREIGN KEY (sched_name, trigger_name, trigger_group)
        REFERENCES qrtz_triggers (sched_name, trigger_name, trigger_group) ON DELETE CASCADE
);

CREATE TABLE IF NOT EXISTS qrtz_blob_triggers (
    sched_name    text         NOT NULL,
    trigger_name  text         NOT NULL,
    trigger_group text         NOT NULL,
    blob_data     bytea        NULL,
    PRIMARY KEY (sched_name, trigger_name, trigger_group),
    FOREIGN KEY (sched_name, trigger_name, trigger_group)
        REFERENCES qrtz_triggers (sched_name, trigger_name, trigger_group) ON DELETE CASCADE
);

CREATE TABLE IF NOT EXISTS qrtz_calendars (
    sched_name    text         NOT NULL,
    calendar_name text         NOT NULL,
    calendar      bytea        NOT NULL,
    PRIMARY KEY (sched_name, calendar_name)
);

CREATE TABLE IF NOT EXISTS qrtz_paused_trigger_grps (
    sched_name    text         NOT NULL,
    trigger_group text         NOT NULL,
    PRIMARY KEY (sched_name, trigger_group)
);

CREATE TABLE IF NOT EXISTS qrtz_fired_triggers (
    sched_name        text         NOT NULL,
    entry_id          text         NOT NULL,
    trigger_name      text         NOT NULL,
    trigger_group     text         NOT NULL,
    instance_name     text         NOT NULL,
    fired_time        bigint       NOT NULL,
    sched_time        bigint       NOT NULL,
    priority          integer      NOT NULL,
    state             text         NOT NULL,
    job_name          text         NULL,
    job_group         text         NULL,
    is_nonconcurrent  boolean      NOT NULL,
    requests_recovery boolean      NULL,
    PRIMARY KEY (sched_name, entry_id)
);

CREATE TABLE IF NOT EXISTS qrtz_scheduler_state (
    sched_name        text         NOT NULL,
    instance_name     text         NOT NULL,
    last_checkin_time bigint       NOT NULL,
    checkin_interval  bigint       NOT NULL,
    PRIMARY KEY (sched_name, instance_name)
);

CREATE TABLE IF NOT EXISTS qrtz_locks (
    sched_name text         NOT NULL,
    lock_name  text         NOT NULL,
    PRIMARY KEY (sched_name, lock_name)
);

-- Trigger acquisition / misfire scans filter on sched_name + trigger_state + next_fire_time.
CREATE INDEX IF NOT EXISTS idx_qrtz_t_nft_st ON qrtz_triggers (sched_name, trigger_state, next_fire_time);
-- Triggers are looked up by job (delete job, job's triggers).
CREATE INDEX IF NOT EXISTS idx_qrtz_t_j ON qrtz_triggers (sched_name, job_name, job_group);
-- Recovery / fired-trigger lookups by instance and by job.
CREATE INDEX IF NOT EXISTS idx_qrtz_ft_inst ON qrtz_fired_triggers (sched_name, instance_name);
CREATE INDEX IF NOT EXISTS idx_qrtz_ft_j ON qrtz_fired_triggers (sched_name, job_name, job_group);
