<%@ Page Title="Digital Marketing For Startups" Language="C#" MasterPageFile="~/Home.Master" AutoEventWireup="true" Inherits="Enterprise.Articles.Digital_Marketing_For_Startups" %>
<asp:Content ContentPlaceHolderID="head" runat="server"></asp:Content>
<asp:Content ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <h1>Digital Marketing For Startups</h1>
</asp:Content>
